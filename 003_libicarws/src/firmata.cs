/*
 * Speaks the Firmata byte protocol over a BLECom device. The query and write methods build command
 * frames and pass them to Send, while OnReceive takes the device's data-received event, collects
 * bytes in rxBuffer, cuts them into frames and hands each to a handler looked up by command byte.
 * Handlers update shared state: the version records, the _pins list, the _analogPins index and the
 * _ports bit mirror. Every reply is dropped until a version report arrives, and pin state fills in
 * only after a capability response, so calls work in the order ReportVersion, QueryCapabilities,
 * QueryAnalogMapping. Each query's callback fires once and is then cleared.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using libicarws;

namespace libicarws
{
    public class Firmata
    {
        protected BLECom _device;
        /// <summary>
        /// Set by the first version report; until then OnReceive drops every other message, sysex
        /// included.
        /// </summary>
        public bool _isVersionReceived;
        private const byte MSG_ANALOG_MAPPING_QUERY = 105;
        private const byte MSG_ANALOG_MAPPING_RESPONSE = 106;
        private const byte MSG_ANALOG_MESSAGE = 224;
        private const byte MSG_CAPABILITY_QUERY = 107;
        private const byte MSG_CAPABILITY_RESPONSE = 108;
        private const byte MSG_DIGITAL_MESSAGE = 144;
        private const byte MSG_END_SYSEX = 247;
        private const byte MSG_EXTENDED_ANALOG = 111;
        private const byte MSG_PIN_MODE = 244;
        private const byte MSG_PIN_STATE_QUERY = 109;
        private const byte MSG_PIN_STATE_RESPONSE = 110;
        private const byte MSG_QUERY_FIRMWARE = 121;
        private const byte MSG_REPORT_ANALOG = 192;
        private const byte MSG_REPORT_DIGITAL = 208;
        private const byte MSG_REPORT_VERSION = 249;
        private const byte MSG_SAMPLING_INTERVAL = 122;
        private const byte MSG_START_SYSEX = 240;
        private const byte MSG_STRING_DATA = 113;
        private const byte MSG_SYSTEM_RESET = 255;
        public Action<FirmataProtocolVersion> OnReceive_ReportVersion;
        public Action<FirmwareVersion> OnReceive_QueryFirmware;
        public Action<List<Pin>> OnReceive_CapabilitiesResponse;
        public Action<List<byte>> OnReceive_AnalogMappingResponse;
        public FirmataProtocolVersion _version = new FirmataProtocolVersion();
        public FirmwareVersion _firmware = new FirmwareVersion();
        /// <summary>
        /// Only a record of the last value passed to SetSamplingInterval; this default is never
        /// sent to the device.
        /// </summary>
        private uint _samplingInterval = 19;
        /// <summary>
        /// Holds the frame being assembled; it is also the lock object for OnReceive.
        /// </summary>
        private readonly List<byte> rxBuffer = new List<byte>();
        /// <summary>
        /// Mirror of 16 digital ports, one bit per pin, pin 8*port+bit; DigitalWrite sends whole
        /// bytes from it, so it must hold the current state of every pin in the port.
        /// </summary>
        public byte[] _ports = new byte[16];
        public enum PIN_MODE
        {
            INPUT = 0x00,
            OUTPUT = 0x01,
            ANALOG = 0x02,
            PWM = 0x03,
            SERVO = 0x04,
            SHIFT = 0x05,
            I2C = 0x06,
            ONEWIRE = 0x07,
            STEPPER = 0x08,
            SERIAL = 0x0A,
            PULLUP = 0x0B,
            /// <summary>
            /// IGNORE also ends a pin's list in a capability response; CapabilitiesResponse_Receive
            /// relies on this.
            /// </summary>
            UNKNOWN = 0x10,
            PING_READ = 0x75,
            IGNORE = 0x7f,
        }

        /// <summary>
        /// Keyed by command byte with the low channel nibble removed; MsgLength is the exact frame
        /// length.
        /// </summary>
        private readonly Dictionary<byte, FirmataMsg> _msgHandlers =
            new Dictionary<byte, FirmataMsg>();

        /// <summary>
        /// Keyed by the byte after the sysex start; these frames end at the end marker, so their
        /// length is given as 0.
        /// </summary>
        private readonly Dictionary<byte, FirmataMsg> _sysExMsgHandlers =
            new Dictionary<byte, FirmataMsg>();
        public List<Pin> _pins = new List<Pin>();
        public List<byte> _analogPins = new List<byte>();
        public class FirmataProtocolVersion
        {
            public int major;
            public int minor;
        }

        public class FirmwareVersion
        {
            public string version = "";
            public int major;
            public int minor;
        }

        public class Pin
        {
            public List<PIN_MODE> supportedModes;
            public PIN_MODE mode;
            /// <summary>
            /// For digital input pins 0 or 1; for analog pins the 14-bit reading.
            /// </summary>
            public int value;
            /// <summary>
            /// Copied from the analog mapping response; 127 means the pin has no analog channel.
            /// </summary>
            public int analogChannel;
        }

        public Firmata(BLECom device)
        {
            _device = device;
            // Version, analog and digital frames are each three bytes: a command byte and two
            // 7-bit data bytes.
            _msgHandlers.Add(MSG_REPORT_VERSION, new FirmataMsg(3, ReportVersion_Receive));
            _msgHandlers.Add(MSG_ANALOG_MESSAGE, new FirmataMsg(3, AnalogMessage_Receive));
            _msgHandlers.Add(MSG_DIGITAL_MESSAGE, new FirmataMsg(3, DigitalMessage_Receive));
            _sysExMsgHandlers.Add(MSG_QUERY_FIRMWARE, new FirmataMsg(0, QueryFirmware_Receive));
            _sysExMsgHandlers.Add(
                MSG_CAPABILITY_RESPONSE,
                new FirmataMsg(0, CapabilitiesResponse_Receive)
            );
            _sysExMsgHandlers.Add(
                MSG_ANALOG_MAPPING_RESPONSE,
                new FirmataMsg(0, AnalogMappingResponse_Receive)
            );
        }

        /// <summary>
        /// Does nothing if there is no device, and swallows write exceptions, so callers get no
        /// sign that a frame failed to go out.
        /// </summary>
        public void Send(byte[] data)
        {
            if (_device == null)
                return;

            try
            {
                _device.Write(data, 0, data.Length);
            }
            catch (Exception)
            {
            }
        }

        public void OnReceive(object sender, BLECom.DataReceivedEventArgs e)
        {
            lock (rxBuffer)
            {
                byte first,
                    last;
                // Takes everything the device has buffered at this moment; the bytes are then
                // parsed one at a time.
                var inBuf = new byte[_device.BytesToRead];
                try
                {
                    if (_device.Read(inBuf, 0, inBuf.Length) != inBuf.Length)
                        throw new Exception("Some data was lost");
                }
                catch (Exception)
                {
                }

                foreach (var b in inBuf)
                {
                    rxBuffer.Add(b);
                    // The first byte decides the frame type; the last byte tells whether the frame
                    // is complete.
                    first = rxBuffer[0];
                    last = rxBuffer[rxBuffer.Count - 1];
                    if (first == MSG_START_SYSEX)
                    {
                        if (last == MSG_END_SYSEX)
                        {
                            if (_isVersionReceived && _sysExMsgHandlers
                                .ContainsKey(rxBuffer[1]))
                            {
                                _sysExMsgHandlers[rxBuffer[1]].Handler.Invoke(
                                    rxBuffer.ToArray()
                                );
                            }

                            rxBuffer.Clear(); // clear for next sysex message
                        }
                        else if (b >= 0x80)
                        {
                            rxBuffer.Clear(); // new command started before sysex end, flush buffer and start over
                            rxBuffer.Add(b);
                        }

                        continue;
                    }

                    // Handle non sysex messages
                    if (first >= 0x80)
                    {
                        var key = first;
                        // Channel commands such as 0xE2 (analog, channel 2) are keyed as 0xE0;
                        // 0xF0 and above, such as the version report 0xF9, are kept whole.
                        if (first < MSG_START_SYSEX)
                            key &= 0xf0; // Remove pin/port from first byte

                        if (_msgHandlers.ContainsKey(key))
                        {
                            // A message is dispatched only when its exact length has arrived.
                            // Nothing is dispatched until a version report has been seen, and that
                            // report is what sets _isVersionReceived; a whole message before it is
                            // dropped.
                            if (_msgHandlers[key].MsgLength == rxBuffer.Count)
                            {
                                if (_isVersionReceived || first == MSG_REPORT_VERSION)
                                {
                                    _isVersionReceived = true;
                                    _msgHandlers[key].Handler.Invoke(rxBuffer.ToArray());
                                }
                                rxBuffer.Clear();
                            }
                        } // No handler, flush buffer
                        else
                        {
                            rxBuffer.Clear();
                        }
                    }
                    else
                    {
                        rxBuffer.Clear(); // Broken message, flush buffer
                    }
                }
            } // lock
        }

        /// <summary>
        /// Frame is [0xF9, major, minor].
        /// </summary>
        protected void ReportVersion_Receive(byte[] msg)
        {
            _version.major = msg[1];
            _version.minor = msg[2];
            if (OnReceive_ReportVersion != null)
            {
                OnReceive_ReportVersion(_version);
                OnReceive_ReportVersion = null;
            }
        }

        /// <summary>
        /// The low nibble indexes _analogPins to find the pin. The value joins two 7-bit bytes:
        /// [0xE2, 0x10, 0x03] gives 0x10 + (3 &lt;&lt; 7) = 16 + 384 = 400 for entry 2. Frames
        /// arriving before both the capability and the mapping responses are ignored by the range
        /// checks.
        /// </summary>
        protected void AnalogMessage_Receive(byte[] msg)
        {
            var pin = msg[0] & 0x0F;
            var value = msg[1] | (msg[2] << 7);
            if (pin < _analogPins.Count && _analogPins[pin] < _pins.Count)
                _pins[_analogPins[pin]].value = value;
        }

        /// <summary>
        /// Only the low 8 bits of the value are used, one per pin of the port: port 1 with value
        /// 0x05 sets pins 8 and 10 high and pins 9 and 11 through 15 low.
        /// </summary>
        protected void DigitalMessage_Receive(byte[] msg)
        {
            var port = msg[0] & 0x0F;
            var value = (uint)msg[1] | ((uint)msg[2] << 7);

            for (var i = 0; i < 8; i++)
            {
                var pin = 8 * port + i;
                // With _pins still empty, before the capability response, nothing is updated.
                if (pin >= _pins.Count)
                    break;
                var pinInfo = _pins[pin];

                if (pinInfo == null)
                    continue;

                // Pins in other modes keep their _ports bits, so the output levels set by
                // DigitalWrite are not overwritten by reports.
                if (pinInfo.mode != PIN_MODE.INPUT && pinInfo.mode != PIN_MODE.PULLUP)
                    continue;

                var mask = (byte)(0x01 << i);
                pinInfo.value = (int)(value >> i & 0x1);
                if (pinInfo.value != 0)
                    _ports[port] |= mask;
                else
                    _ports[port] &= (byte)~mask;
            }
        }

        /// <summary>
        /// The callback is kept until the matching reply; passing null clears any pending one.
        /// </summary>
        public void ReportVersion(Action<FirmataProtocolVersion> callback = null)
        {
            OnReceive_ReportVersion = callback;
            var cmd = new List<byte>();
            cmd.Add(MSG_REPORT_VERSION);
            Send(cmd.ToArray());
        }

        /// <summary>
        /// Frame is [0xF0, 0x79, major, minor, name as LSB/MSB pairs, 0xF7]. For a 9-byte frame,
        /// count is (9 - 5) / 2 = 2, so bytes 4 to 7 give two characters. A frame shorter than 5
        /// bytes leaves the old values but still fires the callback.
        /// </summary>
        protected void QueryFirmware_Receive(byte[] msg)
        {
            if (msg.Length >= 5)
            {
                _firmware.major = msg[2];
                _firmware.minor = msg[3];

                // Convert bytes to 7 bits chars
                var chars = new List<byte>();
                var count = (msg.Length - 5) / 2;
                for (var i = 4; i < 4 + count * 2; i += 2)
                    chars.Add((byte)((msg[i] & 0x7F) | ((msg[i + 1] & 0x7F) << 7)));

                try
                {
                    _firmware.version = System.Text.Encoding.ASCII.GetString(chars.ToArray());
                }
                catch (Exception)
                {
                    _firmware.version = "";
                }
            }

            if (OnReceive_QueryFirmware != null)
            {
                OnReceive_QueryFirmware.Invoke(_firmware);
                OnReceive_QueryFirmware = null;
            }
        }

        public void QueryFirmware(Action<FirmwareVersion> callback = null)
        {
            OnReceive_QueryFirmware = callback;
            var cmd = new List<byte>();
            cmd.Add(MSG_START_SYSEX);
            cmd.Add(MSG_QUERY_FIRMWARE);
            cmd.Add(MSG_END_SYSEX);
            Send(cmd.ToArray());
        }

        /// <summary>
        /// Parses only while _pins is empty, so a repeated response does not add pins again, but
        /// the callback still gets the list. Each pin lists mode and resolution byte pairs ending
        /// in 0x7F: [0xF0, 0x6C, 0x00, 0x01, 0x01, 0x01, 0x7F, 0x7F, 0xF7] gives pin 0 with INPUT
        /// and OUTPUT and pin 1 with no modes.
        /// </summary>
        protected void CapabilitiesResponse_Receive(byte[] msg)
        {
            if (_pins.Count == 0)
            {
                var modes = new List<PIN_MODE>();
                // Starts after the sysex start and command bytes and stops before the end marker.
                for (var i = 2; i < msg.Length - 1; i++)
                {
                    var b = (PIN_MODE)msg[i];
                    if (b == PIN_MODE.IGNORE)
                    {
                        // Every pin starts in IGNORE mode until PinMode sets it.
                        _pins
                            .Add(
                                new Pin { supportedModes = modes, mode = PIN_MODE.IGNORE, value = 0 }
                            );
                        modes = new List<PIN_MODE>();
                    }
                    else
                    {
                        modes.Add(b);

                        // Skips the resolution byte that follows each mode.
                        i += 1;
                    }
                }

                // Modes after the last 0x7F terminator are dropped.
                modes = null;
            }

            if (OnReceive_CapabilitiesResponse != null)
            {
                OnReceive_CapabilitiesResponse(_pins);
                OnReceive_CapabilitiesResponse = null;
            }
        }

        public void QueryCapabilities(Action<List<Pin>> callback = null)
        {
            OnReceive_CapabilitiesResponse = callback;
            var cmd = new List<byte>();
            cmd.Add(MSG_START_SYSEX);
            cmd.Add(MSG_CAPABILITY_QUERY);
            cmd.Add(MSG_END_SYSEX);
            Send(cmd.ToArray());
        }

        /// <summary>
        /// One byte per pin after the command byte: its analog channel, or 127 for none. Needs
        /// _pins from the capability response first; with _pins empty the loop stops at once.
        /// </summary>
        protected void AnalogMappingResponse_Receive(byte[] msg)
        {
            var pin = 0;
            for (var i = 2; i < msg.Length - 1; i++)
            {
                if (pin >= _pins.Count)
                    break;
                var adcChan = msg[i];
                _pins[pin].analogChannel = adcChan;
                // Stored by channel order as the pin index, which both readers expect.
                if (adcChan != 127)
                    _analogPins.Add((byte)pin);
                pin += 1;
            }

            if (OnReceive_AnalogMappingResponse != null)
            {
                OnReceive_AnalogMappingResponse(_analogPins);
                OnReceive_AnalogMappingResponse = null;
            }
        }

        public void QueryAnalogMapping(Action<List<byte>> callback = null)
        {
            OnReceive_AnalogMappingResponse = callback;
            var cmd = new List<byte>();
            cmd.Add(MSG_START_SYSEX);
            cmd.Add(MSG_ANALOG_MAPPING_QUERY);
            cmd.Add(MSG_END_SYSEX);
            Send(cmd.ToArray());
        }

        // set the sampling interval in milliseconds
        public void SetSamplingInterval(uint interval)
        {
            interval = interval < 10 ? 10 : interval > 16383 ? 16383 : interval;
            _samplingInterval = interval;

            var cmd = new List<byte>();
            cmd.Add(MSG_START_SYSEX);
            cmd.Add(MSG_SAMPLING_INTERVAL);
            cmd.Add((byte)(interval & 0x7F));
            cmd.Add((byte)((interval >> 7) & 0x7F));
            cmd.Add(MSG_END_SYSEX);
            Send(cmd.ToArray());
        }

        public uint GetSamplingInterval()
        {
            return _samplingInterval;
        }

        /// <summary>
        /// The pin goes in the low nibble of 0xC0, so only 0 to 15 can be addressed.
        /// </summary>
        public void ReportAnalogPin(int pin, bool value)
        {
            var cmd = new List<byte>();
            cmd.Add((byte)(MSG_REPORT_ANALOG | pin));
            cmd.Add((byte)(value ? 1 : 0));
            Send(cmd.ToArray());
        }

        // Pins are numbered according to the Arduino card.
        public void ReportDigitalPin(int pin, bool value)
        {
            var port = (byte)(pin >> 3);
            var cmd = new List<byte>();
            cmd.Add((byte)(MSG_REPORT_DIGITAL | port));
            cmd.Add((byte)(value ? 1 : 0));
            Send(cmd.ToArray());
        }

        // Pins are numbered according to the Arduino card.
        public void DigitalWrite(int pin, int value)
        {
            var port = pin >> 3;
            var mask = (byte)(0x01 << (pin & 0x07));
            if (value != 0)
                _ports[port] |= mask;
            else
                _ports[port] &= (byte)~mask;

            var cmd = new List<byte>();
            cmd.Add((byte)(MSG_DIGITAL_MESSAGE | port));
            cmd.Add((byte)(_ports[port] & 0x7F));
            cmd.Add((byte)((_ports[port] >> 7) & 0x7F));
            Send(cmd.ToArray());
        }

        // Pins are numbered according to the Arduino card.
        public void PwmWrite(int pin, int value)
        {
            var cmd = new List<byte>();
            if (pin > 0x0F)
            {
                cmd.Add(MSG_START_SYSEX);
                cmd.Add(MSG_EXTENDED_ANALOG);
                cmd.Add((byte)pin);
                cmd.Add((byte)(value & 0x7f));
                cmd.Add((byte)((value >> 7) & 0x7f));
                if (value >= 0x00004000)
                    cmd.Add((byte)((value >> 14) & 0x7F));
                if (value >= 0x00200000)
                    cmd.Add((byte)((value >> 21) & 0x7F));
                if (value >= 0x10000000)
                    cmd.Add((byte)((value >> 28) & 0x7F));
                cmd.Add(MSG_END_SYSEX);
            }
            else
            {
                cmd.Add((byte)(MSG_ANALOG_MESSAGE | pin));
                cmd.Add((byte)(value & 0x7f));
                cmd.Add((byte)((value >> 7) & 0x7f));
            }

            Send(cmd.ToArray());
        }

        /// <summary>
        /// Changes the local mode first, which decides whether DigitalMessage_Receive updates the
        /// pin. It indexes _pins, so the capability response must have arrived.
        /// </summary>
        public void PinMode(int pin, PIN_MODE mode)
        {
            _pins[pin].mode = mode;
            var cmd = new List<byte>();
            cmd.Add(MSG_PIN_MODE);
            cmd.Add((byte)pin);
            cmd.Add((byte)mode);
            Send(cmd.ToArray());
        }

        public void SendString(string str)
        {
            byte[] bytes;
            try
            {
                bytes = System.Text.Encoding.UTF8.GetBytes(str);
            }
            catch (System.Text.EncoderFallbackException)
            {
                return;
            }

            var cmd = new List<byte>();
            cmd.Add(MSG_START_SYSEX);
            cmd.Add(MSG_STRING_DATA);
            // Each UTF-8 byte becomes two 7-bit bytes: 0x41 gives 0x41, 0x00 and 0xC3 gives 0x43,
            // 0x01.
            for (var i = 0; i < bytes.Length; i++)
            {
                cmd.Add((byte)(bytes[i] & 0x7f));
                cmd.Add((byte)((bytes[i] >> 7) & 0x7f));
            }

            // Adds a zero character, encoded as the same two-byte pair, before the end marker.
            cmd.Add(0);
            cmd.Add(0);

            cmd.Add(MSG_END_SYSEX);
            Send(cmd.ToArray());
        }

        /// <summary>
        /// Puts the caller's bytes between start and end markers unchanged.
        /// </summary>
        public void SysexCommand(byte[] message)
        {
            var cmd = new List<byte>();
            cmd.Add(MSG_START_SYSEX);
            cmd.AddRange(message);
            cmd.Add(MSG_END_SYSEX);
            Send(cmd.ToArray());
        }

        /// <summary>
        /// A single system reset byte, 0xFF.
        /// </summary>
        public void Reset()
        {
            var cmd = new List<byte>();
            cmd.Add(MSG_SYSTEM_RESET);
            Send(cmd.ToArray());
        }
    }

    public class FirmataMsg
    {
        /// <summary>
        /// Exact frame length in bytes, command byte included; OnReceive dispatches when the buffer
        /// reaches this count. It is not checked for sysex frames.
        /// </summary>
        public int MsgLength;
        public FirmataMsgHandler Handler;

        public FirmataMsg(int msgLength, FirmataMsgHandler handler)
        {
            MsgLength = msgLength;
            Handler = handler;
        }
    }
}
