// Stand-in for Plugin.BLE's entry point and the BLE radio (not served here, and no radio on these
// machines). A scan finds the devices named in BLE_STANDIN_DEVICES (comma-separated, default
// "iCar-01"); a device whose name starts with "iCar" is a simulated board (SimulatedBoard).
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Plugin.BLE.Abstractions;
using Plugin.BLE.Abstractions.Contracts;
using Plugin.BLE.Abstractions.EventArgs;

namespace Plugin.BLE
{
    public static class CrossBluetoothLE
    {
        public static readonly BluetoothLE Current = new BluetoothLE();
    }

    public class BluetoothLE
    {
        public BluetoothState State
        {
            get { return BluetoothState.On; }
        }

        public Adapter Adapter { get; } = new Adapter();
    }

    public class Adapter
    {
        private readonly Dictionary<string, Device> _devices = new Dictionary<string, Device>();

        public bool IsScanning { get; private set; }
        public int ScanTimeout { get; set; }
        public event EventHandler<DeviceEventArgs> DeviceDiscovered;

        // Reports every advertised device once, then ends without waiting for ScanTimeout.
        public Task StartScanningForDevicesAsync(Guid[] serviceUuids, Func<IDevice, bool> deviceFilter, bool allowDuplicatesKey)
        {
            IsScanning = true;
            var names = Environment.GetEnvironmentVariable("BLE_STANDIN_DEVICES") ?? "iCar-01";
            foreach (var entry in names.Split(','))
            {
                var name = entry.Trim();
                var device = FindDevice(name);
                if (device == null)
                {
                    device = new Device(name);
                    lock (_devices)
                    {
                        _devices[device.Name] = device;
                    }
                }
                if (deviceFilter == null || deviceFilter(device))
                {
                    DeviceDiscovered?.Invoke(this, new DeviceEventArgs { Device = device });
                }
            }
            IsScanning = false;
            return Task.CompletedTask;
        }

        public Task StopScanningForDevicesAsync()
        {
            IsScanning = false;
            return Task.CompletedTask;
        }

        public Task ConnectToDeviceAsync(IDevice device, ConnectParameters connectParameters, CancellationToken cancellationToken)
        {
            return Task.CompletedTask;
        }

        public Task DisconnectDeviceAsync(IDevice device)
        {
            ((Device)device).Board?.StopUpdates();
            return Task.CompletedTask;
        }

        // The device of that name seen by a scan, so that a test can reach its simulated board.
        public Device FindDevice(string name)
        {
            lock (_devices)
            {
                Device device;
                return _devices.TryGetValue(name, out device) ? device : null;
            }
        }
    }

    public class Device : IDevice
    {
        public static readonly Guid BoardService = new Guid("{DB6E4C60-0A1E-4F34-A810-BD7BC48CA158}");
        public static readonly Guid BoardCharacteristic = new Guid("{DB6E4C61-0A1E-4F34-A810-BD7BC48CA158}");

        public Guid Id { get; } = Guid.NewGuid();
        public string Name { get; }
        public SimulatedBoard Board { get; }

        public Device(string name)
        {
            Name = name;
            if (name.StartsWith("iCar"))
            {
                Board = new SimulatedBoard(name);
            }
        }

        public bool UpdateConnectionInterval(ConnectionInterval interval)
        {
            return true;
        }

        // Only a board holds the service; elsewhere the answer is null, as for a missing service.
        public Task<IService> GetServiceAsync(Guid id, CancellationToken cancellationToken = default(CancellationToken))
        {
            return Task.FromResult<IService>(Board != null && id == BoardService ? new Service(Board) : null);
        }

        public Task<int> RequestMtuAsync(int requestValue)
        {
            return Task.FromResult(Math.Min(requestValue, SimulatedBoard.Mtu));
        }
    }

    public class Service : IService
    {
        private readonly SimulatedBoard _board;

        public Service(SimulatedBoard board)
        {
            _board = board;
        }

        public Task<ICharacteristic> GetCharacteristicAsync(Guid id)
        {
            return Task.FromResult<ICharacteristic>(id == Device.BoardCharacteristic ? _board : null);
        }
    }
}
