using System.Collections.ObjectModel;
using AlgoPhy;
using DataIO.Logger;
using DataIO.Viper.DriverInterface.Driver;

namespace AlgoStmStm32U5
{

    /// <summary>
    /// Class to perform a system power-down, ie turn off power to DUT
    /// </summary>
    [Serializable]
    public class AlgoStm32U5PowerDown : IRun
    {
        private readonly VhdlMB3_V03Api _api;
        private bool _enabled;
        public bool DeviceProgrammingSuccessful { get; set; }

        /// <summary>
        /// Default constructor for class.
        /// </summary>
        public AlgoStm32U5PowerDown(VhdlMB3_V03Api api)
        {
            _api = api;
            _enabled = true;
        }

        /// <summary>
        /// Run the algo
        /// </summary>
        public void Run()
        {
            // The pin is dropped and the byte code is held in reset before the supplies are
            // removed. Vcc goes off before Vio.
            _api.SetPin("EX10", false);
            _api.MBControl(MBControlE.Reset, false);     // this is the "reset" state
            _api.VccPowerDown();
            _api.VioPowerDown();
        }

        /// <summary>
        /// Valiate function
        /// </summary>
        public bool Validate(Collection<DriverValidationError> errors)
        {
            return true;
        }

        /// <summary>
        /// Is op optional?
        /// </summary>
        public bool Optional
        {
            get { return false; }
        }

        /// <summary>
        /// Is op enabled?
        /// </summary>
        public bool Enabled
        {
            get { return _enabled; }
            set { _enabled = value; }
        }

        /// <summary>
        /// Name of the operation.
        /// </summary>
        public string Name
        {
            get { return "Power Down"; }
        }

        /// <summary>
        /// Set the modification pin.
        /// </summary>
        public bool ModifiesDevice
        {
            get { return false; }
        }

        public bool RunSerial
        {
            get { return false; }
        }
        /// <summary>
        /// Test operation.
        /// </summary>
        public virtual bool Test(Collection<DriverValidationError> errors)
        {
            return false;
        }

        /// <summary>
        /// Get method (required by the interface)
        /// </summary>
        public byte[] GetData(byte[] dat)
        {
            return null;
        }

        /// <summary>
        /// Put method.
        /// </summary>
        public byte[] PutData(byte[] dat)
        {
            return null;
        }

        /// <summary>
        /// Get method (required by the interface)
        /// </summary>
        /// <param name="msg">dummy parameter</param>
        public string Get(string msg)
        {
            return null;
        }

        public string Put(string cmd)
        {
            return null;
        }
    }
}
