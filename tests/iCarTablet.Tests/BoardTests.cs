/*
 * Runs a FirmataLink board server on port 2032 over the simulated BLE devices named in
 * BLE_STANDIN_DEVICES. Most tests speak to the server through RpcClient, exactly as the page
 * would: they scan, connect, read the board state, write pins and disconnect. They then check the
 * Firmata bytes the SimulatedBoard received, or set its inputs and read the values back. The last
 * two tests bypass the server: they build a BLECom directly and feed it notifications by hand, to
 * check the Firmata parser and BLECom's argument checks and write splitting. Dispose closes the
 * client socket first and then the link.
 */
using System;
using System.Linq;
using System.Threading;
using libicarws;
using Newtonsoft.Json.Linq;
using Plugin.BLE;
using Plugin.BLE.Abstractions.Contracts;
using Plugin.BLE.Abstractions.EventArgs;
using Xunit;

namespace iCarTablet.Tests
{
    public class BoardTests : IDisposable
    {
        /// <summary>
        /// This port differs from JsonRpcTests (2031) and from the app's server (2020).
        /// </summary>
        private const ushort Port = 2032;
        private readonly FirmataLink _link = new FirmataLink { ServerPort = Port };
        private readonly RpcClient _client;

        public BoardTests()
        {
            // The list names three devices. Only the two whose names start with "iCar" should
            // count as boards.
            Environment.SetEnvironmentVariable("BLE_STANDIN_DEVICES", "iCar-01,iCarBLE-02,Speaker");
            _link.StartServer();
            _client = new RpcClient(Port);
        }

        public void Dispose()
        {
            _client.Dispose();
            _link.Dispose();
        }

        private SimulatedBoard Connect()
        {
            // Connect scans first, as every connect in these tests follows a scan.
            _client.Call("scan");
            Assert.Equal("iCar-01", (string)_client.Call("connect", new { peripheralId = "iCar-01" })["result"]["peripheralId"]);
            var board = CrossBluetoothLE.Current.Adapter.FindDevice("iCar-01").Board;
            // The handshake ends by enabling reports, the last for analog channel 5 (C5 01).
            RpcClient.WaitUntil(() => board.ReceivedBytes().Reverse().Take(2).SequenceEqual(new byte[] { 1, 0xC5 }));
            return board;
        }

        private static void AssertDisconnected(JObject reply)
        {
            // Every pin call made without a board gets this error: code -32600 with the message
            // "board disconnected".
            Assert.Equal(-32600, (int)reply["error"]["code"]);
            Assert.Equal("board disconnected", (string)reply["error"]["data"]["msg"]);
        }

        [Fact]
        public void ScanListsOnlyTheICarDevices()
        {
            var result = (JObject)_client.Call("scan")["result"];
            // The result is keyed by peripheral id. For iCar-01 the reported name, iCarBLE-01,
            // differs from the id.
            Assert.Equal(new[] { "iCar-01", "iCarBLE-02" }, result.Properties().Select(p => p.Name).OrderBy(n => n));
            Assert.Equal("iCarBLE-01", (string)result["iCar-01"]["name"]);
            Assert.Equal("iCar-01", (string)result["iCar-01"]["peripheralId"]);
            Assert.Equal("iCarBLE-02", (string)result["iCarBLE-02"]["name"]);

            // Changing the variable after the server has started still changes the next scan, so
            // the device list is read at scan time.
            Environment.SetEnvironmentVariable("BLE_STANDIN_DEVICES", "Speaker");
            Assert.Empty((JObject)_client.Call("scan")["result"]);
        }

        [Fact]
        public void ConnectOpensTheBoardAndGetBoardStateShowsItsPins()
        {
            var board = Connect();
            var state = (JObject)_client.Call("getBoardState")["result"];
            // These values match the simulation: 20 pins, with analog channels on pins 14 to 19.
            // Pin 3 is one of its PWM pins, so it supports mode 3.
            Assert.Equal(20, ((JArray)state["pins"]).Count);
            Assert.Equal(new[] { 14, 15, 16, 17, 18, 19 }, state["analogPins"].Select(p => (int)p));
            Assert.Contains(3, state["pins"][3]["supportedModes"].Select(m => (int)m));
            Assert.Equal("iCar-01", (string)state["transport"]["path"]);

            // Connecting again to a board that is already connected returns its name without
            // sending it any bytes. The 200 ms sleep gives any such write time to arrive.
            var received = board.ReceivedBytes().Length;
            var again = _client.Call("connect", new { peripheralId = "iCar-01" });
            Assert.Equal("iCar-01", (string)again["result"]["name"]);
            Thread.Sleep(200);
            Assert.Equal(received, board.ReceivedBytes().Length);
        }

        [Fact]
        public void ConnectWithoutIdOrToANonBoardFails()
        {
            // Code -32602 is returned both for empty params and for no params. Code -32603 is
            // returned when the scanned device is not an iCar board.
            Assert.Equal(-32602, (int)_client.Call("connect", new { })["error"]["code"]);
            Assert.Equal(-32602, (int)_client.Call("connect")["error"]["code"]);
            _client.Call("scan");
            Assert.Equal(-32603, (int)_client.Call("connect", new { peripheralId = "Speaker" })["error"]["code"]);
        }

        [Fact]
        public void WritesReachTheBoardAsFirmataBytes()
        {
            AssertDisconnected(_client.Call("pinMode", new { pin = 13, mode = 1 }));
            AssertDisconnected(_client.Call("digitalWrite", new { pin = 13, value = 1 }));
            AssertDisconnected(_client.Call("pwmWrite", new { pin = 3, value = 128 }));
            AssertDisconnected(_client.Call("sendString", new { str = "Hi" }));

            var board = Connect();
            var start = board.ReceivedBytes().Length;
            Assert.Equal(13, (int)_client.Call("pinMode", new { pin = 13, mode = 1 })["result"]["pin"]);
            Assert.Equal(1, (int)_client.Call("digitalWrite", new { pin = 13, value = 1 })["result"]["value"]);
            Assert.Equal(128, (int)_client.Call("pwmWrite", new { pin = 3, value = 128 })["result"]["value"]);
            Assert.Equal("Hi", (string)_client.Call("sendString", new { str = "Hi" })["result"]["str"]);
            // Worked bytes: F4 13 01 sets pin 13 to mode 1. Pin 13 is bit 5 of port 1 (pins 8 to
            // 15), so the digital write is 91 20 00. PWM 128 on pin 3 splits into 7-bit halves,
            // giving E3 00 01. The string message is F0 71, then "H" (48 00), "i" (69 00) and a
            // zero byte (00 00), then F7.
            var expected = new byte[] { 0xF4, 13, 1, 0x91, 0x20, 0, 0xE3, 0, 1, 0xF0, 0x71, 0x48, 0, 0x69, 0, 0, 0, 0xF7 };
            RpcClient.WaitUntil(() => board.ReceivedBytes().Length >= start + expected.Length);
            Assert.Equal(expected, board.ReceivedBytes().Skip(start));
        }

        [Fact]
        public void InputReportsUpdateThePinValues()
        {
            var board = Connect();
            // Analog channel 0 is pin 14. Setting pin 2 to input mode 0 makes the board send a
            // report for port 0 and pin 2's later change.
            board.SetAnalogInput(0, 512);
            _client.Call("pinMode", new { pin = 2, mode = 0 });
            board.SetDigitalInput(2, true);
            RpcClient.WaitUntil(() =>
            {
                var pins = _client.Call("getBoardState")["result"]["pins"];
                return (int)pins[14]["value"] == 512 && (int)pins[2]["value"] == 1;
            });
            // Pin 0 was never set, so it still reads 0.
            Assert.Equal(0, (int)_client.Call("getBoardState")["result"]["pins"][0]["value"]);
            // The board is reached through the static CrossBluetoothLE.Current, so its inputs are
            // set back to zero here instead of being left as they are.
            board.SetAnalogInput(0, 0);
            board.SetDigitalInput(2, false);
        }

        [Fact]
        public void DisconnectOrAClosedSocketLeavesNoBoard()
        {
            Connect();
            // Disconnect gives an object result both with empty params and with none.
            Assert.Equal(JTokenType.Object, _client.Call("disconnect", new { })["result"].Type);
            Assert.Equal(JTokenType.Object, _client.Call("disconnect")["result"].Type);
            AssertDisconnected(_client.Call("getBoardState"));

            Connect();
            // Closing the client's socket without any disconnect call must still free the board. A
            // second client polls until the server reports that there is no board.
            _client.Dispose();
            using (var other = new RpcClient(Port))
            {
                RpcClient.WaitUntil(() => other.Call("getBoardState")["error"] != null);
                AssertDisconnected(other.Call("getBoardState"));
            }
        }

        /// <summary>
        /// A holder for the notification bytes passed to RecvEventFromDevice. Its write and update
        /// methods throw NotSupportedException.
        /// </summary>
        private class Notification : ICharacteristic
        {
            public event EventHandler<CharacteristicUpdatedEventArgs> ValueUpdated;
            public byte[] Value { get; set; }
            public System.Threading.Tasks.Task<bool> WriteAsync(byte[] data) => throw new NotSupportedException();
            public System.Threading.Tasks.Task StartUpdatesAsync() => throw new NotSupportedException();
        }

        private static BLECom NewDevice(Device device)
        {
            // The device handle is built directly from the Device, without any scan or connect
            // through the server.
            return new BLECom(new BLECom.BLEDeviceHandle { DeviceName = device.Name, Device = device });
        }

        private static void Feed(BLECom device, params byte[] bytes)
        {
            device.RecvEventFromDevice(null, new CharacteristicUpdatedEventArgs { Characteristic = new Notification { Value = bytes } });
        }

        [Fact]
        public void FirmataParserJoinsSplitMessagesAndDropsBrokenOnes()
        {
            using (var device = NewDevice(new Device("iCar-P")))
            {
                // The parser is subscribed before Open. The first notifications, the version and
                // firmware reports, are read once the board starts updates. The firmware name is
                // the device name.
                var firmata = new Firmata(device);
                device.DataReceived += firmata.OnReceive;
                device.Open(CancellationToken.None).Wait();
                RpcClient.WaitUntil(() => firmata._firmware.version == "iCar-P");

                // A capability response split over two notifications: pin 0 offers mode 00 at
                // resolution 1, and pin 1 offers mode 00 at resolution 1 and mode 02 at resolution
                // 10. Each pin ends with 7F, which gives two pins.
                Feed(device, 0xF0, 0x6C, 0x00, 0x01, 0x7F, 0x00);
                Feed(device, 0x01, 0x02, 0x0A, 0x7F, 0xF7);
                Assert.Equal(2, firmata._pins.Count);
                // In the analog mapping, 7F marks pin 0 as not analog and channel 0 is on pin 1,
                // so the analog pins are {1}.
                Feed(device, 0xF0, 0x6A, 0x7F, 0x00, 0xF7);
                Assert.Equal(new byte[] { 1 }, firmata._analogPins);

                // The stray 05 and the unknown A0 01 02 are dropped. E0 starts a channel 0 report
                // that ends in the next notification: 0x10 | (1 << 7) = 16 + 128 = 144, stored on
                // pin 1.
                Feed(device, 0x05, 0xA0, 0x01, 0x02, 0xE0);
                Feed(device, 0x10, 0x01);
                Assert.Equal(144, firmata._pins[1].value);

                // F9 arrives before the sysex is finished, so the partial capability message is
                // dropped and the version report 3.7 is read.
                Feed(device, 0xF0, 0x6C, 0x00, 0xF9, 0x03, 0x07);
                Assert.Equal(3, firmata._version.major);
                Assert.Equal(7, firmata._version.minor);

                // A whole report before any version report is dropped, so the version report
                // that follows is still read.
                firmata._isVersionReceived = false;
                Feed(device, 0xE0, 0x20, 0x01, 0xF9, 0x04, 0x01);
                Assert.Equal(4, firmata._version.major);
            }
        }

        [Fact]
        public void BLEComChecksItsArgumentsAndSendsInMtuSizedWrites()
        {
            var target = new Device("iCar-M");
            using (var device = NewDevice(target))
            {
                // Writing before Open throws InvalidOperationException. After Open, the arguments
                // are checked: a null buffer, an offset equal to the buffer length, a range from
                // offset 1 with count 400 that runs past the 400-byte end, and a read count of
                // 401.
                var buffer = new byte[400];
                Assert.Throws<InvalidOperationException>(() => device.Write(buffer, 0, 1));
                device.Open(CancellationToken.None).Wait();
                Assert.Throws<ArgumentNullException>(() => device.Write(null, 0, 1));
                Assert.Throws<ArgumentOutOfRangeException>(() => device.Write(buffer, 400, 0));
                Assert.Throws<ArgumentException>(() => device.Write(buffer, 1, 400));
                Assert.Throws<ArgumentOutOfRangeException>(() => device.Read(buffer, 0, 401));

                // Keeping every byte below 0x80 makes the board record the bytes without treating
                // any of them as a command.
                for (var i = 0; i < buffer.Length; i++)
                {
                    buffer[i] = (byte)(i & 0x7F);
                }
                // The simulation refuses writes longer than 182 bytes, so these 400 bytes can only
                // arrive whole, and in order, if BLECom splits them into at least three writes.
                device.Write(buffer, 0, buffer.Length);
                RpcClient.WaitUntil(() => target.Board.ReceivedBytes().Length == buffer.Length);
                Assert.Equal(buffer, target.Board.ReceivedBytes());
            }
        }
    }
}
