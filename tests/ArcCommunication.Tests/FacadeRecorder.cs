/*
 * Builds a communication facade from a caller-supplied provider and records what the facade
 * reports back, acting as its scan, sensor-connection and mobile-connection delegate. Scan results
 * go into Found and every other callback becomes a line of text in Events. Callbacks may arrive on
 * other threads, so writers and WaitFor share one lock on Found while tests poll the lists. Native
 * prepares a facade over NativeSupportedChannelsProvider. Sensor runs a scan until a measuring
 * point shows up, and FirmwareFile writes Intel HEX style files for the firmware tests.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using Arc.Common;
using Arc.Communication.Common;
using Arc.Communication.Common.Data;
using Arc.Communication.Common.Enums;
using Arc.Communication.Common.Interfaces;
using Arc.Communication.NativeWrapper;

namespace ArcCommunication.Tests
{
    /// <summary>
    /// The facade as a caller gets it from the factory with a part's provider, recording what it
    /// reports to the caller's delegates.
    /// </summary>
    internal sealed class FacadeRecorder : IDisposable, ISensorScanDelegate, ISensorConnectionDelegate, IMobileConnectionDelegate
    {
        /// <summary>
        /// Default device file in the test output directory, used by Native when no other file is
        /// given.
        /// </summary>
        public static readonly string DevicesFile = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "devices.json");

        public readonly ICommunicationFacade Facade;
        public readonly ISupportedChannelsProvider Provider;
        /// <summary>
        /// Callback text such as "started", "mobile ConnectedSuccessfully" or "TANK-1
        /// ConnectedSuccessfully"; like Found, it is written and polled under the lock on Found.
        /// </summary>
        public readonly List<string> Events = new List<string>();
        public readonly List<SensorScanData> Found = new List<SensorScanData>();

        public FacadeRecorder(Func<LoggingFactory, ISupportedChannelsProvider> provider)
        {
            var loggingFactory = new LoggingFactory();
            // One logging factory serves both the provider and the communication factory; the
            // provider is created first because GetCommunicationHandler takes it as its argument.
            Provider = provider(loggingFactory);
            Facade = new CommunicationFactory(loggingFactory).GetCommunicationHandler(Provider);
        }

        /// <summary>
        /// The native provider over the ArcComLibDotNet stand-in reading stubs/ArcComLibDotNet/devices.json.
        /// </summary>
        public static FacadeRecorder Native(string devicesFile = null)
        {
            // Set before the provider is created; environment variables are process-wide, so the
            // value also stays in place for recorders built later in the same process.
            Environment.SetEnvironmentVariable("ARCCOMLIB_DEVICES", devicesFile ?? DevicesFile);
            var native = new FacadeRecorder(loggingFactory => new NativeSupportedChannelsProvider(loggingFactory));
            // Every native recorder registers this one supported COM port by manufacturer and
            // product name.
            native.Facade.SetSupportedComPorts(new List<SupportedComPort>
            {
                new SupportedComPort { ManufacturerName = "FTDI", ProductName = "USB-RS485 Cable" }
            });
            return native;
        }

        public SensorScanData Sensor(string measuringPoint)
        {
            // This recorder is the scan delegate, so results arrive in Found through
            // NewDeviceScanResultAvailable.
            Facade.StartAdvertiserScan(SensorScanMode.GetDefaultManualScanMode(), this);
            // The result of WaitFor is ignored: if the measuring point does not appear within 15
            // seconds, Last below throws InvalidOperationException.
            WaitFor(() => Found.Any(s => s.MeasuringPoint == measuringPoint));
            Facade.StopAdvertiserScan();
            lock (Found)
            {
                // Found keeps entries from every scan, so the same measuring point can appear more
                // than once; the newest entry is returned.
                return Found.Last(s => s.MeasuringPoint == measuringPoint);
            }
        }

        public bool WaitFor(Func<bool> condition, int milliseconds = 15000)
        {
            // Polls every 20 ms until the condition holds or the deadline passes, then returns
            // false; with 0 milliseconds the condition is never evaluated.
            var until = DateTime.UtcNow.AddMilliseconds(milliseconds);
            while (DateTime.UtcNow < until)
            {
                // Takes the same lock the callbacks take, so the condition never sees Found or
                // Events halfway through an update.
                lock (Found)
                {
                    if (condition())
                    {
                        return true;
                    }
                }

                Thread.Sleep(20);
            }

            return false;
        }

        public static string FirmwareFile(string version, int dataRecords = 3)
        {
            var path = Path.GetTempFileName();
            // Each data record holds 16 bytes of 0xAA at consecutive addresses; with dataRecords =
            // 3 the addresses are 0000, 0010 and 0020.
            var lines = Enumerable.Range(0, dataRecords).Select(i => $":10{i * 16:X4}00{new string('A', 32)}00").ToList();
            lines.Add(":00000001FF");
            // Placed after the end record, its length is the version's length and its data is the
            // version in ASCII hex; "S1.20" gives :05011001 followed by 53312E3230 and 00, and ""
            // gives a zero-length record.
            lines.Add($":{version.Length:X2}011001{string.Concat(Encoding.ASCII.GetBytes(version).Select(b => b.ToString("X2")))}00");
            File.WriteAllLines(path, lines);
            return path;
        }

        public void AdvertiserScanStarted() => Add("started");

        public void AdvertiserScanStopped() => Add("stopped");

        public void NewDeviceScanResultAvailable(List<SensorScanData> scannedSensors, DeviceScanResult deviceScanResult)
        {
            lock (Found)
            {
                Found.AddRange(scannedSensors);
            }
        }

        public void AdvancedDongle() => Add("advanced");

        public void SensorConnectionStateChanged(SensorScanData sensor, ConnectionState connectionState)
            => Add(sensor.MeasuringPoint + " " + connectionState);

        public void MobileConnectionStateChanged(ConnectionState newState) => Add("mobile " + newState);

        /// <summary>
        /// Exit returns a task, and it is not waited on here.
        /// </summary>
        public void Dispose() => Facade.Exit();

        private void Add(string text)
        {
            lock (Found)
            {
                Events.Add(text);
            }
        }
    }
}
