// Stand-in for an iCar board (a device, not to be had here): a simulated Firmata board behind the
// board's BLE characteristic. It answers the queries that a Firmata host makes, reports its inputs,
// keeps every byte that it received, and prints one line for each command that it decodes.
using System;
using System.Collections.Generic;
using System.Text;
using System.Threading.Tasks;
using Plugin.BLE.Abstractions.Contracts;
using Plugin.BLE.Abstractions.EventArgs;

namespace Plugin.BLE
{
    public class SimulatedBoard : ICharacteristic
    {
        /// <summary>
        /// The MTU is fixed in this simulation. On a real BLE link the ATT MTU is agreed in an MTU
        /// exchange between the two devices, so a real board may accept writes of a size other than
        /// the 182 bytes (185 less the 3-byte header) allowed here.
        /// </summary>
        public const int Mtu = 185;
        private const int PinCount = 20;
        private const int FirstAnalogPin = 14;
        private static readonly int[] PwmPins = { 3, 5, 6, 9, 10, 11 };

        private readonly string _name;
        private readonly List<byte> _received = new List<byte>();
        private readonly List<byte> _command = new List<byte>();
        private readonly int[] _analogInputs = new int[PinCount - FirstAnalogPin];
        private readonly bool[] _digitalInputs = new bool[PinCount];
        private readonly bool[] _analogReporting = new bool[PinCount - FirstAnalogPin];
        private readonly bool[] _portReporting = new bool[(PinCount + 7) / 8];
        private Task _delivery = Task.CompletedTask;
        private bool _updating;

        public event EventHandler<CharacteristicUpdatedEventArgs> ValueUpdated;
        public byte[] Value { get; private set; }

        public SimulatedBoard(string name)
        {
            _name = name;
        }

        public byte[] ReceivedBytes()
        {
            lock (_received)
            {
                return _received.ToArray();
            }
        }

        public void SetAnalogInput(int channel, int value)
        {
            _analogInputs[channel] = value;
            if (_analogReporting[channel])
            {
                SendAnalog(channel);
            }
        }

        public void SetDigitalInput(int pin, bool value)
        {
            _digitalInputs[pin] = value;
            if (_portReporting[pin >> 3])
            {
                SendPort(pin >> 3);
            }
        }

        // Notifications start with the version and firmware reports, as the firmware sends at start.
        public Task StartUpdatesAsync()
        {
            _updating = true;
            Notify(new byte[] { 0xF9, 2, 5 });
            Notify(FirmwareReport());
            return Task.CompletedTask;
        }

        public void StopUpdates()
        {
            _updating = false;
        }

        // A write longer than the granted MTU less the 3-byte ATT header is refused, as a device
        // refuses it.
        public Task<bool> WriteAsync(byte[] data)
        {
            if (data.Length > Mtu - 3)
            {
                return Task.FromResult(false);
            }
            lock (_received)
            {
                _received.AddRange(data);
                foreach (var b in data)
                {
                    Receive(b);
                }
            }
            return Task.FromResult(true);
        }

        // Frames the host's bytes: a sysex runs from F0 to F7; other commands have fixed lengths.
        private void Receive(byte b)
        {
            if (b == 0xF0 || (b >= 0x80 && b != 0xF7 && (_command.Count == 0 || _command[0] != 0xF0)))
            {
                _command.Clear();
            }
            if (b < 0x80 && _command.Count == 0)
            {
                return; // data byte outside any command
            }
            _command.Add(b);
            var first = _command[0];
            if (first == 0xF0)
            {
                if (b == 0xF7)
                {
                    Sysex(_command.GetRange(1, _command.Count - 2));
                    _command.Clear();
                }
                return;
            }
            var type = first < 0xF0 ? first & 0xF0 : first;
            var length = type == 0xC0 || type == 0xD0 ? 2 : type == 0xF9 || type == 0xFF ? 1 : 3;
            if (_command.Count == length)
            {
                Command(type, first & 0x0F, _command);
                _command.Clear();
            }
        }

        private void Command(int type, int channel, List<byte> cmd)
        {
            switch (type)
            {
                case 0xF9:
                    Notify(new byte[] { 0xF9, 2, 5 });
                    break;
                case 0xF4:
                    Console.WriteLine("[" + _name + "] pin mode: pin " + cmd[1] + " mode " + cmd[2]);
                    if ((cmd[2] == 0x00 || cmd[2] == 0x0B) && cmd[1] < PinCount)
                    {
                        SendPort(cmd[1] >> 3);
                    }
                    break;
                case 0x90:
                    Console.WriteLine("[" + _name + "] digital port " + channel + ": " + (cmd[1] | (cmd[2] << 7)));
                    break;
                case 0xE0:
                    Console.WriteLine("[" + _name + "] analog/PWM pin " + channel + ": " + (cmd[1] | (cmd[2] << 7)));
                    break;
                case 0xC0:
                    if (channel < _analogReporting.Length)
                    {
                        _analogReporting[channel] = cmd[1] != 0;
                        if (cmd[1] != 0)
                        {
                            SendAnalog(channel);
                        }
                    }
                    break;
                case 0xD0:
                    if (channel < _portReporting.Length)
                    {
                        _portReporting[channel] = cmd[1] != 0;
                        if (cmd[1] != 0)
                        {
                            SendPort(channel);
                        }
                    }
                    break;
            }
        }

        private void Sysex(List<byte> body)
        {
            if (body.Count == 0)
            {
                return;
            }
            var reply = new List<byte> { 0xF0 };
            switch (body[0])
            {
                case 0x79:
                    Notify(FirmwareReport());
                    return;
                case 0x6B:
                    reply.Add(0x6C);
                    for (var pin = 0; pin < PinCount; pin++)
                    {
                        reply.AddRange(new byte[] { 0x00, 1, 0x01, 1 });
                        if (Array.IndexOf(PwmPins, pin) >= 0)
                        {
                            reply.AddRange(new byte[] { 0x03, 8 });
                        }
                        if (pin >= FirstAnalogPin)
                        {
                            reply.AddRange(new byte[] { 0x02, 10 });
                        }
                        reply.Add(0x7F);
                    }
                    break;
                case 0x69:
                    reply.Add(0x6A);
                    for (var pin = 0; pin < PinCount; pin++)
                    {
                        reply.Add((byte)(pin >= FirstAnalogPin ? pin - FirstAnalogPin : 0x7F));
                    }
                    break;
                case 0x71:
                    var text = new List<byte>();
                    for (var i = 1; i + 1 < body.Count; i += 2)
                    {
                        text.Add((byte)(body[i] | (body[i + 1] << 7)));
                    }
                    Console.WriteLine("[" + _name + "] string: " + Encoding.UTF8.GetString(text.ToArray()).TrimEnd('\0'));
                    return;
                default:
                    return;
            }
            reply.Add(0xF7);
            Notify(reply.ToArray());
        }

        private byte[] FirmwareReport()
        {
            var report = new List<byte> { 0xF0, 0x79, 2, 5 };
            foreach (var c in Encoding.ASCII.GetBytes(_name))
            {
                report.Add((byte)(c & 0x7F));
                report.Add((byte)(c >> 7));
            }
            report.Add(0xF7);
            return report.ToArray();
        }

        private void SendAnalog(int channel)
        {
            var value = _analogInputs[channel];
            Notify(new byte[] { (byte)(0xE0 | channel), (byte)(value & 0x7F), (byte)((value >> 7) & 0x7F) });
        }

        private void SendPort(int port)
        {
            var bits = 0;
            for (var i = 0; i < 8 && port * 8 + i < PinCount; i++)
            {
                if (_digitalInputs[port * 8 + i])
                {
                    bits |= 1 << i;
                }
            }
            Notify(new byte[] { (byte)(0x90 | port), (byte)(bits & 0x7F), (byte)(bits >> 7) });
        }

        // Notifications reach ValueUpdated one at a time, in order, off the caller's thread.
        private void Notify(byte[] data)
        {
            lock (this)
            {
                _delivery = _delivery.ContinueWith(t =>
                {
                    if (!_updating)
                    {
                        return;
                    }
                    Value = data;
                    ValueUpdated?.Invoke(this, new CharacteristicUpdatedEventArgs { Characteristic = this });
                });
            }
        }
    }
}
