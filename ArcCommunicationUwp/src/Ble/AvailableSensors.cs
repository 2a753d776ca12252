using Arc.Communication.Common.Interfaces;
using Arc.Common.Interfaces;
using System.Linq;
using System.Collections.Generic;
using Arc.Communication.Common.Enums;

namespace Arc.Communication.Uwp.Ble
{
    //
    // This class holds all available sensors. It does not have a list
    // view attached to it.
    //
    internal class AvailableSensors
    {
        /// <summary>
        /// Keyed by Bluetooth address; each address maps to one Sensor object.
        /// </summary>
        private readonly IDictionary<ulong, Sensor> _sensors = new Dictionary<ulong, Sensor>();
        private readonly ILoggingFactory _loggingFactory;

        /// <summary>
        /// Constructor with external logging support.
        /// </summary>
        public AvailableSensors(ILoggingFactory loggingFactory)
        {
            _loggingFactory = loggingFactory;
        }

        //
        // Clear the collection
        //
        public void Clear()
        {
            _sensors.Clear();
        }

        //
        // Returns a Sensor object based on its address
        //
        public Sensor GetSensor(ulong address)
        {
            if (!_sensors.ContainsKey(address))
            {
                return null;
            }
            return _sensors[address];
        }

        //
        // This method creates a new sensor object and adds it to the
        // dictionary. In case the sensor already exists, the existing one is returned.
        //
        public Sensor AddNewSensor(ulong address, List<BluetoothFeature> encryptionFeatures)
        {
            Sensor sensor;
            if (!_sensors.ContainsKey(address))
            {
                sensor = new Sensor(address, _loggingFactory);
                _sensors.Add(address, sensor);
                sensor.SetBleSupportedEncryption(encryptionFeatures);
            }
            else
            {
                sensor = _sensors[address];
            }
            return sensor;
        }

        /// <summary>
        ///  Get a array list with all sensors are online
        /// </summary>
        /// <param name="connectedSensor"></param>
        /// <returns></returns>
        public List<Sensor> GetOnlineSensors(Sensor connectedSensor)
        {
            List<Sensor> sensorsOnline = new List<Sensor>();
            if (connectedSensor == null)
            {
                sensorsOnline = _sensors.Values.ToList();
            }
            else
            {
                if(_sensors.ContainsKey(connectedSensor.RfAddress))
                {
                    sensorsOnline.Add(_sensors[connectedSensor.RfAddress]);
                }
            }
            return sensorsOnline;
        }

        //
        // Get the size of available sensors
        //
        public int GetAvailableSensorsSize()
        {
            return _sensors.Count;
        }
    }
}
