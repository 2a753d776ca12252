/*
 * Edits a list of scanned sensors in place and returns that same list object. Sensors already
 * connected on any channel are dropped first. Then Bluetooth and Zigbee entries whose measuring
 * point matches a wired sensor are dropped, and the wired entry is kept. One shared instance does
 * the work, and timing is logged only when scan performance logging is on.
 */
using Arc.Common.Interfaces;
using Arc.Communication.Common.Data;
using Arc.Communication.Common.Enums;
using Arc.Communication.Common.Interfaces;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Reflection;

namespace Arc.Communication.Common
{
    public class SensorScanFilter
    {
        /// <summary>
        /// The lock guards only creation. Filter takes no lock, so concurrent calls on one list
        /// need outside synchronisation. The static logger comes from the factory of the first
        /// GetInstance call.
        /// </summary>
        private static readonly object SyncObject = new object();
        private static ILoggingAdapter _logger;
        private static SensorScanFilter _instance;

        protected SensorScanFilter(ILoggingFactory loggingFactory)
        {
            _logger = loggingFactory.GetLoggingAdapter(MethodBase.GetCurrentMethod().DeclaringType);
        }

        public static SensorScanFilter GetInstance(ILoggingFactory loggingFactory)
        {
            lock (SyncObject)
            {
                // Later calls return the existing instance and ignore their factory.
                return _instance ?? (_instance = new SensorScanFilter(loggingFactory));
            }
        }

        /// <summary>
        /// Removes duplicate sensor for all sensor types (first by checking the BLE address and secondly by the measuring point)
        /// </summary>
        /// <param name="commChannels">Communication channels</param>
        /// <param name="scannedSensors"></param>
        /// <returns></returns>
        public List<SensorScanData> Filter(IList<ICommunicationChannel> commChannels, List<SensorScanData> scannedSensors)
        {
            // Started before the argument checks, so throws and the empty-list return are not
            // timed.
            var stopwatch = _logger.IsDevicesScanPerformanceLoggingEnabled() ? Stopwatch.StartNew() : null;

            if (commChannels == null)
            {
                throw new ArgumentNullException(nameof(commChannels));
            }

            if (scannedSensors == null)
            {
                throw new ArgumentNullException(nameof(scannedSensors));
            }

            if (scannedSensors.Count == 0)
            {
                return new List<SensorScanData>();
            }

            // Copies the matches first, because removing from a List while enumerating it throws.
            foreach (var scannedSensor in new List<SensorScanData>(scannedSensors.Where(scannedSensor =>
                commChannels.Any(channel => channel.IsConnected(scannedSensor)))))
            {
                scannedSensors.Remove(scannedSensor);
            }

            var scannedWiredSensors = new List<SensorScanData>(scannedSensors.Count);
            var scannedBleSensors = new List<SensorScanData>(scannedSensors.Count);
            var scannedZigbeeSensors = new List<SensorScanData>(scannedSensors.Count);

            // Types outside these groups, such as BluetoothPeripheral, are never removed by the
            // measuring-point checks.
            foreach (var scannedSensor in scannedSensors)
            {
                switch (scannedSensor.CommunicationType)
                {
                    case CommunicationType.Wired1:
                    case CommunicationType.Wired2:
                    case CommunicationType.Wired3:
                    case CommunicationType.Wired4:
                    case CommunicationType.Wired5:
                    case CommunicationType.Wired6:
                        scannedWiredSensors.Add(scannedSensor);
                        break;
                    case CommunicationType.Bluetooth:
                        scannedBleSensors.Add(scannedSensor);
                        break;
                    case CommunicationType.Zigbee:
                        scannedZigbeeSensors.Add(scannedSensor);
                        break;
                }
            }

            // Pairs every Bluetooth sensor with every wired one, and each pair with equal
            // MeasuringPoint triggers one Remove. The query walks the group lists, so removing
            // from scannedSensors is safe here.
            foreach (var sensor in scannedBleSensors.SelectMany(scannedBleSensor => scannedWiredSensors, (scannedBleSensor, scannedWiredSensor) => new { scannedBleSensor, scannedWiredSensor })
                .Where(e => e.scannedBleSensor.MeasuringPoint == e.scannedWiredSensor.MeasuringPoint).Select(e => e.scannedBleSensor))
            {
                scannedSensors.Remove(sensor);
            }

            // The same rule for Zigbee sensors.
            foreach (var sensor in scannedZigbeeSensors.SelectMany(scannedZigbeeSensor => scannedWiredSensors, (scannedZigbeeSensor, scannedWiredSensor) => new { scannedZigbeeSensor, scannedWiredSensor })
                .Where(e => e.scannedZigbeeSensor.MeasuringPoint == e.scannedWiredSensor.MeasuringPoint).Select(e => e.scannedZigbeeSensor))
            {
                scannedSensors.Remove(sensor);
            }

            // When logging is off, the stopwatch is null and nothing is logged.
            if (!_logger.IsDevicesScanPerformanceLoggingEnabled()) return scannedSensors;
            stopwatch?.Stop();

            _logger.Debug("Execution time = " + stopwatch?.Elapsed.TotalMilliseconds.ToString() + " (ms)");

            return scannedSensors;
        }
    }
}
