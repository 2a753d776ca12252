/*
 * Keeps one process-wide default Bluetooth adapter behind a lock, fetched on first demand and
 * reused until released. GetAdapter fills the shared cache, ReleaseAdapter clears it, and
 * ReinitializeAdapter clears it, waits, then fetches again, so all callers see the same adapter or
 * null.
 */
using Arc.Common.Interfaces;
using System;
using System.Reflection;
using System.Threading.Tasks;
using Windows.Devices.Bluetooth;

namespace Arc.Communication.Uwp.Ble
{
    public class BluetoothInstance
    {
        private BluetoothInstance()
        {
        }

        public static void ReleaseAdapter()
        {
            lock (SyncObject)
            {
                _adapter = null;
            }
        }

        public static async Task ReinitializeAdapter(ILoggingFactory loggingFactory)
        {
            ReleaseAdapter();
            // One-second pause between release and re-fetch; GetAdapter's return value is
            // discarded because the result lands in the shared cache.
            await Task.Delay(1000);
            GetAdapter(loggingFactory);
        }

        public static BluetoothAdapter GetAdapter(ILoggingFactory loggingFactory)
        {
            lock (SyncObject)
            {
                if (_adapter != null)
                {
                    return _adapter;
                }

                ILoggingAdapter logger = loggingFactory.GetLoggingAdapter(MethodBase.GetCurrentMethod()?.DeclaringType);

                try
                {
                    // Blocks on the async call while the lock is held; on failure the cache stays
                    // null, so the next call tries again.
                    _adapter = BluetoothAdapter.GetDefaultAsync().GetAwaiter().GetResult();
                    logger?.Information("Default Blue-tooth adapter device id = " + _adapter?.DeviceId);
                }
                catch (Exception ex)
                {
                    logger?.Error(ex, "Error getting the Bluetooth adapter.");
                    _adapter = null;
                }
                return _adapter;
            }
        }

        private static readonly Object SyncObject = new Object();
        private static BluetoothAdapter _adapter;
    }
}
