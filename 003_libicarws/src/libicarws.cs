/*
 * Presents a BLE peripheral as a serial-port-like byte stream and builds a board object on top of
 * it. Board.Scan runs BLECom.Scan for a fixed time, keeps every found device in a static list and
 * returns those whose advertised names carry one of two prefixes. Board.Open then takes the
 * remembered device with the matching name, wraps it in a BLECom and a Firmata object, opens the
 * link and waits for the Firmata callback chain it installs to mark the board ready. Inside
 * BLECom, Write only queues bytes, and a 50 ms timer drains the queue in MTU-sized chunks to the
 * tx characteristic. Incoming notifications fill a receive queue that Read drains, and each one
 * raises DataReceived, which Board routes to the Firmata receive handler.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Runtime.Serialization.Json;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;

using Fleck;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

using Plugin.BLE;
using Plugin.BLE.Abstractions.Contracts;
using Plugin.BLE.Abstractions.EventArgs;
using Xamarin.Essentials;

namespace libicarws
{
    /// <summary>
    /// One connection to one BLE device, with separate tx and rx byte queues, each guarded by a
    /// lock on the queue itself; construct it from a scan handle, call Open before Write or Read,
    /// and call Close or Dispose to disconnect.
    /// </summary>
    public class BLECom : IDisposable
    {
        /// <summary>
        /// Scan length in milliseconds, assigned to the adapter's ScanTimeout before each scan
        /// starts.
        /// </summary>
        private const int BLE_ScanTime = 7000;
        /// <summary>
        /// Tx queue cap checked before bytes are enqueued, so one large write can push the count
        /// above it: with 71999 bytes queued, a 1000-byte Write is accepted and leaves 72999.
        /// </summary>
        private const int BLE_TxBufferMax = 72000;

        private bool _disposed = false;

        // BLE Base
        private readonly IDevice _targetDevice                  = null;

        // BLE Attributes
        private IService _service                               = null;
        /// <summary>
        /// Used both for writes and for incoming notifications, since Open hooks its ValueUpdated;
        /// set in Open and cleared by Dispose, and Write rejects calls while it is null.
        /// </summary>
        private ICharacteristic _txCharacteristic               = null;

        // BLE Tx Procedure
        private System.Threading.Timer _txTimer                 = null;
        /// <summary>
        /// Android write of the current chunk; it is assigned on the main thread and waited on by
        /// the timer thread.
        /// </summary>
        private Task<bool> _bleTxTask                           = null;
        /// <summary>
        /// Lets a timer tick that fires while a slow write is still running return at once instead
        /// of waiting on _txLock.
        /// </summary>
        private bool _isTxIng                                   = false;

        // BLE Module Connection Informations
        private bool _isOpen                                    = false;

        /// <summary>
        /// True from just before notifications start in Open until Open fails or Dispose runs.
        /// </summary>
        public bool IsOpen
        {
            get { return _isOpen; }
        }


        /// <summary>
        /// Received bytes that Read has not yet taken, counted under the rx buffer lock.
        /// </summary>
        public int BytesToRead
        {
            get {
                int ret = 0;
                // ReceiveBuffer
                lock ( this._rxBuffer )
                {
                    ret = _rxBuffer.Count;
                }

                return ret;
            }
        }


        // Receive Thread data buffer
        private readonly Queue<byte> _rxBuffer                  = new Queue<byte>();

        // Send Thread data buffer
        private readonly Queue<byte> _txBuffer                  = new Queue<byte>();

        /// <summary>
        /// Serialises WriteTask bodies so chunks leave in queue order, one at a time.
        /// </summary>
        private Object _txLock = new Object();

        // BLE Module MTU
        private int _mtu = 20;

        /// <summary>
        /// Raised once per notification after its bytes are queued; the args carry no data, so
        /// handlers fetch bytes through Read or BytesToRead.
        /// </summary>
        public event DataReceivedEventHandler DataReceived;


        // Constructor
        public BLECom(BLEDeviceHandle hDevice)
        {
            // Only stores the device; nothing connects until Open.
            _targetDevice = hDevice.Device;
        }


        // Destructor
        ~BLECom()
        {
            // Finalizer path passes false, so no disconnect happens here and the object is only
            // marked disposed.
            Dispose(false);
        }


        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize( this );
        }

        /// <summary>
        /// The first call with disposing true starts the disconnect, stops the timer, drops
        /// handlers and the characteristic; _disposed is set in every case, so any later call does
        /// nothing.
        /// </summary>
        protected void Dispose(bool disposing)
        {
            if( !this._disposed )
            {
                if( disposing )
                {

                    // Disconnect BLE Module
                    try
                    {
                        // Disconnect is started without being awaited; exceptions thrown
                        // synchronously are ignored so disposal continues.
                        CrossBluetoothLE.Current.Adapter.DisconnectDeviceAsync(_targetDevice);
                    }
                    catch (Exception)
                    {}

                    // Release send timer
                    if( this._txTimer != null )
                    {
                        // Stops the 50 ms ticks, so WriteTask is no longer scheduled.
                        this._txTimer.Dispose();
                    }

                    // Drops all subscribers so no further DataReceived calls reach the owner.
                    DataReceived = null;

                    // Flag Open
                    this._isOpen = false;

                    // Reset characteristic
                    this._txCharacteristic      = null;

                }
            }

            this._disposed = true;
        }


        // data send thread
        public void WriteTask(object obj)
        {
            // Timer callback run every 50 ms on a thread-pool thread; each run sends at most one
            // chunk of min(queued, _mtu) bytes, so with _mtu 244 and 600 bytes queued, three ticks
            // send 244, 244 and 112.
            byte[] buffer;

            // 送信中の場合、この処理は実行しない
            if (_isTxIng)
            {
                return;
            }

            // 送信待ちが複数発生しないようにする
            lock (_txLock)
            {
                int startTime = Environment.TickCount;
                int dataCount;
                // バッファより送信長を決めて送信長分のデータを取り出す
                lock (_txBuffer)
                {
                    // 送信長(MTU)の取得、バッファ内に送信長(MTU)分のデータが存在しない場合は送信待ちデータの数に送信長(MTU)を合わせる
                    dataCount = (this._txBuffer.Count <= _mtu) ? _txBuffer.Count : _mtu;
                    // With 30 bytes queued and _mtu 20, dataCount is 20 and the other 10 wait for
                    // the next tick.
                    buffer = new byte[dataCount];

                    // 送信データをbuffer内に詰める
                    for (int index = 0; index < dataCount; index++)
                    {
                        buffer[index] = _txBuffer.Dequeue();
                    }
                }

                // 送信データなし
                if( buffer.Length == 0 )
                    return;

                // 未接続
                if (!_isOpen)
                {
                    // The chunk was already dequeued, so when the port is closed its bytes are
                    // discarded, not put back.
                    return;
                }

                // 送信中フラグ
                _isTxIng = true;
                // On Android this blocks until the write finishes; on other platforms it returns
                // once the write has been started.
                WriteToDevice(buffer);
                _isTxIng = false;

            }   // lock(_txLock)
        }


        /// <summary>
        /// Sends one chunk to the tx characteristic: on Android the write is started on the main
        /// thread and this thread then waits for both the dispatch and the write task, with any
        /// failure swallowed so a lost chunk is not reported; elsewhere the write task is started
        /// and not awaited.
        /// </summary>
        public void WriteToDevice(byte[] buffer)
        {
            // Platform別の送信処理
            if (DeviceInfo.Platform == DevicePlatform.Android)
            {
                try
                {
                    // The outer Wait ensures _bleTxTask has been assigned before the following
                    // Wait reads it.
                    MainThread.InvokeOnMainThreadAsync(() =>
                    {
                        _bleTxTask = _txCharacteristic.WriteAsync(buffer);
                    }).Wait();
                    _bleTxTask.Wait();
                }
                catch (Exception)
                {
                }
            }
            else
            {
                // Read once: Close can clear the characteristic while a tick is sending.
                _txCharacteristic?.WriteAsync(buffer);
            }

            return;
            
        }

        /// <summary>
        /// Checks the range, copies the slice and queues it through Write(byte[]); for a 10-byte
        /// buffer with offset 2 and count 5, bytes 2 to 6 are copied. An empty buffer fails the
        /// first range check before the count of zero is reached.
        /// </summary>
        public void Write(byte[] buffer, int offset, int count)
        {
            if (_isOpen == false)
            {
                throw new InvalidOperationException( "Port is not open" );
            }
            if (buffer == null)
            {
                throw new ArgumentNullException("buffer == null");
            }
            if (buffer.Length <= offset || buffer.Length < count)
            {
                throw new ArgumentOutOfRangeException( "buffer.Length <= offset or buffer.Length < count" );
            }
            if (offset < 0 || count < 0)
            {
                throw new ArgumentOutOfRangeException( "offset or count < 0" );
            }
            if (offset + count > buffer.Length)
            {
                throw new ArgumentException("offset + count > buffer.Length");
            }
            if (count == 0)
            {
                return;
            }

            byte[] tempBuffer = new byte[count];
            Array.Copy(buffer, offset, tempBuffer, 0, count);

            Write(tempBuffer);

            return;
        }


        /// <summary>
        /// Only queues bytes; they reach the device on later timer ticks, so a return from here
        /// does not mean they were sent.
        /// </summary>
        public void Write(byte[] buffer)
        {
            if (_isOpen == false)
            {
                throw new InvalidOperationException("Port is not open");
            }
            if (buffer == null)
            {
                throw new ArgumentNullException("buffer == null");
            }
            if (_txCharacteristic == null)
            {
                throw new InvalidOperationException("Port is not open");
            }
            if (buffer.Length == 0)
            {
                return;
            }

            lock (_txBuffer)
            {
                // The whole buffer is queued or none of it is; when the cap is reached nothing is
                // added and OverflowException is thrown.
                if (_txBuffer.Count < BLE_TxBufferMax)
                {
                    foreach (byte b in buffer)
                    {
                        _txBuffer.Enqueue(b);
                    }
                }
                else
                {
                    throw new OverflowException("Buffer is Full");
                }
            }

            return;
        }


        /// <summary>
        /// Never blocks: copies min(available, count) bytes into buffer starting at offset and
        /// returns how many were copied, 0 when nothing is queued; with 5 queued and count 8, it
        /// returns 5 and leaves 3 slots untouched.
        /// </summary>
        public int Read(byte[] buffer, int offset, int count)
        {
            if (_isOpen == false)
            {
                throw new InvalidOperationException("Port is not open");
            }
            if (buffer == null)
            {
                throw new ArgumentNullException("buffer == null");
            }
            if (buffer.Length <= offset || buffer.Length < count)
            {
                throw new ArgumentOutOfRangeException("buffer.Length <= offset or buffer.Length < count");
            }
            if (offset < 0 || count < 0)
            {
                throw new ArgumentOutOfRangeException("offset or count < 0");
            }
            if (offset + count > buffer.Length)
            {
                throw new ArgumentException("offset + count > buffer.Length");

            }

            int ret = 0;
            lock (_rxBuffer)
            {
                ret = _rxBuffer.Count;
                if (ret > count)
                {
                    ret = count;
                }
                for (int i = 0; i < ret; i++)
                {
                    buffer[offset + i] = _rxBuffer.Dequeue();
                }
            }

            return ret;
        }


        /// <summary>
        /// ValueUpdated handler: appends the characteristic's current value to the rx queue, then
        /// raises DataReceived after the lock is released.
        /// </summary>
        public void RecvEventFromDevice(object sender, CharacteristicUpdatedEventArgs e)
        {
            lock (_rxBuffer)
            {
                foreach (byte b in e.Characteristic.Value)
                {
                    _rxBuffer.Enqueue(b);
                }
            }

            if (DataReceived != null)
            {
                DataReceivedEventArgs de = new DataReceivedEventArgs();
                DataReceived(this, de);
            }
        }

        /// <summary>
        /// Pairs a device with the name it advertised, which can be null; Board matches this name
        /// against its peripheralId.
        /// </summary>
        public class BLEDeviceHandle
        {
            public string DeviceName;
            public IDevice Device;
        }
        /// <summary>
        /// Reads the adapter state once and ignores any failure; per the comment below, the first
        /// scan may fail without this, so call it before Scan.
        /// </summary>
        public static void Init()
        {
            // ちょっとしたハック。ここで触れておかないと初回のScanが失敗してしまう場合がある。
            try
            {
                var t = CrossBluetoothLE.Current.State;
            }
            catch (Exception) { }
        }
        /// <summary>
        /// Stops any running scan, scans for BLE_ScanTime, and returns one handle per device Id
        /// seen; if any step throws, the returned list is empty, not partial.
        /// </summary>
        public static async Task<List<BLEDeviceHandle>> Scan()
        {
            List<BLEDeviceHandle> tempDeviceList = new List<BLEDeviceHandle>();

            Debug.Info(Environment.TickCount + " +BLECom::" + MethodBase.GetCurrentMethod().Name + "() StartScan");

            try
            {
                if (CrossBluetoothLE.Current.Adapter.IsScanning)
                {
                    await CrossBluetoothLE.Current.Adapter.StopScanningForDevicesAsync();
                }
                CrossBluetoothLE.Current.Adapter.ScanTimeout = BLE_ScanTime;

                //デバイス検知時のイベントハンドラ追加
                // Removed after the scan, so handlers of earlier scans do not pile up.
                EventHandler<DeviceEventArgs> onDeviceDiscovered = (s, e) =>
                {
                    // Discovery events may arrive on other threads, so the list is locked; a
                    // device already in the list by Id is skipped, so its first advertised name is
                    // kept.
                    lock (tempDeviceList)
                    {
                        var found = false;
                        foreach (var devE in tempDeviceList)
                        {
                            if (devE.Device.Id == e.Device.Id)
                            {
                                found = true;
                            }
                        }
                        if (!found)
                        {
                            tempDeviceList.Add(new BLEDeviceHandle()
                            {
                                DeviceName = e.Device.Name,
                                Device = e.Device
                            });
                        }
                    }
                };
                CrossBluetoothLE.Current.Adapter.DeviceDiscovered += onDeviceDiscovered;

                //スキャン開始
                await CrossBluetoothLE.Current.Adapter.StartScanningForDevicesAsync(null, null, false);
                //ScanTimeout時間後にStopScanningForDevicesAsync()される

                //スキャン停止
                await CrossBluetoothLE.Current.Adapter.StopScanningForDevicesAsync();
                CrossBluetoothLE.Current.Adapter.DeviceDiscovered -= onDeviceDiscovered;
                Debug.Info(Environment.TickCount + " BLECom::" + MethodBase.GetCurrentMethod().Name + "() StopScan");
            }
            catch (Exception)
            {
                Debug.Info(Environment.TickCount + " BLECom::" + MethodBase.GetCurrentMethod().Name + "() ScanFailed");

                lock (tempDeviceList)
                {
                    tempDeviceList.Clear();
                }
            }

            return tempDeviceList;
        }


        /// <summary>
        /// Connects, raises the connection interval, finds the service and the tx characteristic,
        /// hooks notifications, negotiates the MTU, then marks the port open, starts notifications
        /// and starts the send timer; the token bounds the connect and service lookup only.
        /// </summary>
        public async Task Open(CancellationToken cancellationToken)
        {
            Debug.Info(Environment.TickCount + " +" + GetType() + "::" + MethodBase.GetCurrentMethod().Name + "() Start");

            // 接続
            try
            {
                await CrossBluetoothLE.Current.Adapter.ConnectToDeviceAsync(_targetDevice, new Plugin.BLE.Abstractions.ConnectParameters(), cancellationToken);
            }
            catch (Exception)
            {
                throw;
            }

            // Connnect Procedure
            try
            {
                // Connect speed highest
                _targetDevice.UpdateConnectionInterval(Plugin.BLE.Abstractions.ConnectionInterval.High);
                
                // BLE Service and Characteristic Setting
                _service = await _targetDevice.GetServiceAsync(new Guid("{DB6E4C60-0A1E-4F34-A810-BD7BC48CA158}"), cancellationToken);
                _txCharacteristic = await _service.GetCharacteristicAsync(new Guid("{DB6E4C61-0A1E-4F34-A810-BD7BC48CA158}"));
                // Hooked before StartUpdatesAsync so the first notification is not missed.
                _txCharacteristic.ValueUpdated += RecvEventFromDevice;


                // MTU要求、得られたMTUを送信データの取り出し長とする
                int newMTU = await _targetDevice.RequestMtuAsync(247);
                // The MTU granted by the device, less the 3-byte ATT header, becomes the chunk
                // size for WriteTask (the default 20 is that of the default MTU 23).
                _mtu = newMTU - 3;

                // Notification Start
                _isOpen = true;
                // _isOpen is already true here, so Write is accepted as soon as notifications
                // begin.
                await _txCharacteristic.StartUpdatesAsync();

                // BLE Tx event time out 50msec
                _txTimer = new System.Threading.Timer(WriteTask, null, 0, 50);
            }
            catch (Exception)
            {
                // Disconnect BLE Service
                _isOpen = false;
                // A failure after connecting disconnects before rethrowing, so a failed Open does
                // not leave the link up; connect failures above are rethrown with no disconnect.
                await CrossBluetoothLE.Current.Adapter.DisconnectDeviceAsync(_targetDevice);
                throw;
            }
            Debug.Info(Environment.TickCount + " -" + GetType() + "::" + MethodBase.GetCurrentMethod().Name + "() End");
        }
        /// <summary>
        /// Same as Dispose, so a closed instance cannot be opened again.
        /// </summary>
        public void Close()
        {
            Dispose();
        }


        /// <summary>
        /// Carries no payload; receivers read the rx queue themselves.
        /// </summary>
        public class DataReceivedEventArgs
        {
            public DataReceivedEventArgs()
            {
            }
        }
        public delegate void DataReceivedEventHandler(Object sender, DataReceivedEventArgs e);

    }
    /// <summary>
    /// Ties scan results, a BLECom link and a Firmata object into one board; use in the order Scan,
    /// constructor, Open, per the comment on Scan.
    /// </summary>
    public class Board : IDisposable
    {
        private bool _disposed = false;

        /// <summary>
        /// Serialised by getBoardProperty.
        /// </summary>
        public BoardProperty _boardProperty = new BoardProperty();

        public BLECom _device = null;

        public Firmata _firmata = null;

        /// <summary>
        /// Set true only at the end of the callback chain in Open, and reset by Open and Dispose.
        /// </summary>
        public bool IsBoardReady = false;

        /// <summary>
        /// Milliseconds used both to cancel BLECom.Open and to wait for readiness, so Open can take
        /// about twice this long.
        /// </summary>
        private const int DEVINIT_TIMEOUT = 10000;

        // 直近のBluetoothデバイス検索結果を保持する
        private static List<BLECom.BLEDeviceHandle> _bleDeviceList = null;

        /// <summary>
        /// The baud rate is only reported through transport; BLECom takes none.
        /// </summary>
        public Board(string peripheralId)
        {
            this._boardProperty.peripheralId = peripheralId;
            this._boardProperty.transport.baudRate = 57600;
        }

        ~Board()
        {
            Dispose(false);
        }


        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }


        /// <summary>
        /// Disposes the BLECom, which disconnects the device, and drops the Firmata reference.
        /// </summary>
        protected void Dispose(bool disposing)
        {
            if (!this._disposed)
            {
                if (disposing)
                {
                    
                    this.IsBoardReady = false;

                    if(_device != null)
                    {
                        _device.Dispose();
                        _device = null;
                    }
                    if(_firmata != null)
                    {
                        _firmata = null;
                    }
                }
            }

            this._disposed = true;
        }

        // Board.Scan() -> new Board() -> Board.Open() の順番で開く
        // 1つだけ見つかってもスキャン一覧全てを返す
        // こちらで接続対象を1つに絞るとScanを複数回行う必要が生じる場合があるため
        public static async Task<Dictionary<string, ScanResult>> Scan()
        {
            // 戻り値
            Dictionary<string , ScanResult> scanResult = new Dictionary<string , ScanResult>();
            
            // The full list is kept for Open; the dictionary is keyed by advertised name and
            // leaves out unnamed devices and names without either prefix.
            _bleDeviceList = await BLECom.Scan();

            foreach (BLECom.BLEDeviceHandle devE in _bleDeviceList)
            {
                if (devE.DeviceName != null)
                {
                    // 所定のDeviceNameで返却するDevがあるか確認
                    if (devE.DeviceName.StartsWith("iCarBLE-") || devE.DeviceName.StartsWith("iCar-"))
                    {
                        string deviceName = devE.DeviceName;
                        if (devE.DeviceName.StartsWith("iCar-"))
                        {
                            deviceName = deviceName.Replace("iCar-" , "iCarBLE-");
                        }
                        // A name with the shorter prefix is rewritten only in name, while
                        // peripheralId keeps the advertised form that Open matches against; two
                        // devices with the same advertised name collapse into the last one.
                        scanResult[devE.DeviceName] = new ScanResult() { name = deviceName, peripheralId = devE.DeviceName };
                    }
                }
            }

            return scanResult;
        }


        /// <summary>
        /// Needs a preceding Scan: it searches the static list that Scan filled, and if that list
        /// is null the foreach throws NullReferenceException. Returns true only if the link opens
        /// and the readiness chain completes within the timeout.
        /// </summary>
        public bool Open()
        {
            CountdownEvent registNotifyCompleteEvent = new CountdownEvent(1);

            BLECom.BLEDeviceHandle hDevice = null;
            var cts = new CancellationTokenSource();

            this.IsBoardReady = false;

            // Scanメソッドで検出したデバイス情報から、名称が一致するデバイス情報を
            // 探して保持しておく
            foreach (BLECom.BLEDeviceHandle devE in _bleDeviceList)
            {
                if (devE.DeviceName == this._boardProperty.peripheralId)
                {
                    hDevice = devE;
                    break;
                }
            }

            // Cleared even when no device matches, so every Open needs a fresh Scan.
            _bleDeviceList = null;  // 最低限のメモリ空間保持のため、やらないと検索結果、本体、基板ハンドルが残存する場合がある

            if (hDevice == null)
            {
                return false;
            }

            // FTDI/BLETransportがObject.assign()でやってること
            this._device = new BLECom(hDevice);
            
            // Received bytes reach Firmata through DataReceived, wired on the next line.
            this._firmata = new Firmata(_device);

            this._device.DataReceived += new BLECom.DataReceivedEventHandler(this._firmata.OnReceive);

            // Installed before the device opens so the first replies are not missed: a version
            // report installs the firmware handler, which queries capabilities and then the analog
            // mapping, and the last step enables reporting and marks the board ready.
            _firmata.OnReceive_ReportVersion = (ver) => {
                _firmata.OnReceive_QueryFirmware = (fw) => {
                    _firmata.QueryCapabilities( (pins) => {
                        _firmata.QueryAnalogMapping(new Action<List<byte>>((map) => {
                            // Enable Report For Input pins
                            for (byte i = 0; i < _firmata._pins.Count; ++i)
                            {
                                // Position of pin i in the analog mapping, or -1 when i is not an
                                // analog pin.
                                int analogPin = _firmata._analogPins.IndexOf(i);
                                if (analogPin >= 0)
                                {
                                    _firmata.ReportAnalogPin(analogPin, true);
                                }
                                // Picks pins 0, 8, 16 and so on, so ReportDigitalPin is called
                                // once per group of eight pins.
                                if ((i & 0x7) == 0)
                                {
                                    _firmata.ReportDigitalPin(i, true);
                                }
                            }
                            this.IsBoardReady = true;
                            // Releases the Wait below.
                            registNotifyCompleteEvent.Signal();
                        }));
                    });
                };
            };
            
            try {
                // Enable notify & Firmata Protocol needed parameters get
                // 例外が発生したらBluetoothデバイスOpen失敗
                cts.CancelAfter(DEVINIT_TIMEOUT);    //Timeout tiny
                // Wait wraps any failure in AggregateException, caught below, so every open
                // failure including the timeout returns false.
                this._device.Open(cts.Token).Wait();
            }
            catch(Exception) {
                return false;
            }

            // The result comes from IsBoardReady, so if the chain has not finished when the wait
            // times out, Open returns false.
            registNotifyCompleteEvent.Wait(DEVINIT_TIMEOUT);
            
            return this.IsBoardReady;
        }

        public void Close()
        {
            this.Dispose();
        }


        /// <summary>
        /// Entry that Board.Scan returns for each matching device.
        /// </summary>
        [JsonObject]
        public class ScanResult
        {
            [JsonProperty]
            public string name;
            [JsonProperty]
            public string peripheralId;
        }
        /// <summary>
        /// name and transport.path both read and write peripheralId, so all three always hold the
        /// same value.
        /// </summary>
        [JsonObject]
        public class BoardProperty
        {
            [JsonObject]
            public class Transport
            {
                [JsonProperty]
                public string path
                {
                    // Delegates to the owning BoardProperty, which is why Transport needs its
                    // parent.
                    get { return parent.peripheralId; }
                    set { this.parent.peripheralId = value; }
                }
                [JsonProperty]
                public int baudRate;
                [JsonProperty]
                public bool isOpen;
                private readonly BoardProperty parent;
                public Transport(BoardProperty parent)
                {
                    this.parent = parent;
                }
            }

            [JsonProperty]
            public string name
            {
                get { return this.peripheralId; }
                set { this.peripheralId = value; }
            }
            [JsonProperty]
            public string peripheralId;
            [JsonProperty]
            public Transport transport;

            public BoardProperty()
            {
                this.transport = new Transport(this);
            }
        }

        /// <summary>
        /// With peripheralId set to X, the JSON shows X as name, peripheralId and transport.path.
        /// </summary>
        public JObject getBoardProperty()
        {
            return (JObject)JToken.FromObject(this._boardProperty);
        }

        /// <summary>
        /// Reads Firmata pin lists, so a successful Open must come first; before that _firmata is
        /// null and NullReferenceException is thrown.
        /// </summary>
        public JObject getBoardState()
        {
            JObject ret = new JObject
            {
                ["pins"] = JToken.FromObject(this._firmata._pins),
                ["analogPins"] = JToken.FromObject(this._firmata._analogPins),
                ["transport"] = JToken.FromObject(this._boardProperty.transport)
            };
            return ret;
        }

        #region ---------------- bws Command ----------------
        /// <summary>
        /// These commands forward to Firmata and need a successful Open; pinMode casts the int to
        /// PIN_MODE without any range check.
        /// </summary>
        public void digitalWrite(int pin, int value)
        {
            this._firmata.DigitalWrite(pin, value);
        }
        public void pwmWrite(int pin, int value)
        {
            this._firmata.PwmWrite(pin, value);
        }
        public void pinMode(int pin, int mode)
        {
            this._firmata.PinMode(pin, (Firmata.PIN_MODE)mode);
        }
        public void sendString(string str)
        {
            this._firmata.SendString(str);
            return;
        }
        #endregion
    }
#region -------------------- debug --------------------
    /// <summary>
    /// Info returns at once, so each Debug.Info call only builds its message string.
    /// </summary>
    class Debug
    {
        public static void Info(string str)
        {
            return;
        }
        //------------static member--------------
        static readonly Object lockHandle = new Object();// ロック用オブジェクト
    }
#endregion

}
