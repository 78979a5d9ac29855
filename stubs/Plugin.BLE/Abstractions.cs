// Stand-in for the Plugin.BLE package (not served here): the types that libicarws names, with only
// the members that it calls.
using System;
using System.Threading;
using System.Threading.Tasks;

namespace Plugin.BLE.Abstractions
{
    public enum BluetoothState
    {
        /// <summary>
        /// Only On exists here; Plugin.BLE's enum also has Off, Unavailable and other states.
        /// </summary>
        On
    }

    public enum ConnectionInterval
    {
        Normal,
        High,
        Low
    }

    public struct ConnectParameters
    {
    }
}

namespace Plugin.BLE.Abstractions.Contracts
{
    public interface IDevice
    {
        Guid Id { get; }
        string Name { get; }
        bool UpdateConnectionInterval(ConnectionInterval interval);
        Task<IService> GetServiceAsync(Guid id, CancellationToken cancellationToken = default(CancellationToken));
        Task<int> RequestMtuAsync(int requestValue);
    }

    public interface IService
    {
        Task<ICharacteristic> GetCharacteristicAsync(Guid id);
    }

    public interface ICharacteristic
    {
        event EventHandler<EventArgs.CharacteristicUpdatedEventArgs> ValueUpdated;
        byte[] Value { get; }
        Task<bool> WriteAsync(byte[] data);
        Task StartUpdatesAsync();
    }
}

namespace Plugin.BLE.Abstractions.EventArgs
{
    public class DeviceEventArgs : System.EventArgs
    {
        public Contracts.IDevice Device { get; set; }
    }

    public class CharacteristicUpdatedEventArgs : System.EventArgs
    {
        public Contracts.ICharacteristic Characteristic { get; set; }
    }
}
