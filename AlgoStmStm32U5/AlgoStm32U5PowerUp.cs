namespace AlgoStmStm32U5;

using System;
using System.Collections.ObjectModel;
using AlgoPhy;
using DataIO.Logger;
using DataIO.Viper.DriverInterface.Driver;

[Serializable]
public class AlgoStm32U5PowerUp : IRun, IOperation
{
    private bool _enabled = true;
    private readonly VhdlMB3_V03Api _api;
    private AlgoStm32U5Parameters _parameters;
    /// <summary>
    /// Public setters let a caller override the voltages picked in the constructor before Run is
    /// called.
    /// </summary>
    public float VccVoltage { get; set; }
    public float VioVoltage { get; set; }
    protected static readonly DAIOLogger Logger = DAIOLogManager.GetCurrentClassLogger();


    /// <summary>
    /// Select Vcc and Vio supply voltages from the configured IO voltage level
    /// </summary>
    /// <param name="api"></param>
    /// <param name="parameters"></param>
    public AlgoStm32U5PowerUp(VhdlMB3_V03Api api, AlgoStm32U5Parameters parameters)
    {
        _api = api;
        _parameters = parameters;
        // An IoVoltage outside the three listed levels matches no case, so VccVoltage and
        // VioVoltage keep their default of 0 and Run passes 0 to both power-up calls.
        switch (_parameters.IoVoltage)
        {
            case VoltageLevels._1V8:
                // Vcc always follows the I/O level, so both supplies get the same value, e.g. _2V5
                // gives 2.5f for each.
                VccVoltage = 1.8f;
                VioVoltage = 1.8f;
                break;
            case VoltageLevels._2V5:
                VccVoltage = 2.5f;
                VioVoltage = 2.5f;
                break;
            case VoltageLevels._3v3:
                VccVoltage = 3.3f;
                VioVoltage = 3.3f;
                break;
        }
    }


    /// <summary>
    /// Run Power Up
    /// </summary>
    public void Run()
    {
        //set FPGA GPIOs back to inputs, and reenable bus
        _api.SetPin("EX10", false);
        // The five EX pins are all driven false before pin drive is re-enabled.
        _api.SetPin("EX12", false);
        _api.SetPin("EX9", false);
        _api.SetPin("EX17", false);
        _api.SetPin("EX11", false);
        _api.MBControl(MBControlE.EnableDisablePinDrive, true);

        // Vcc is switched on before Vio, and only after pin drive is re-enabled, so the supplies
        // come up with the control lines already released.
        _api.VccPowerUp(VccVoltage);
        _api.VioPowerUp(VioVoltage);
    }


    /// <summary>
    /// No parameter checks are made, so validation always passes.
    /// </summary>
    public bool Validate(Collection<DriverValidationError> errors)
    {
        return true;
    }

    public bool Optional => false;

    public bool Enabled
    {
        get { return _enabled; }
        set { _enabled = value; }
    }

    public string Name => "Power Up";

    /// <summary>
    /// Reported as modifying the device because it switches on the target's supplies.
    /// </summary>
    public bool ModifiesDevice => true;

    public bool RunSerial => false;

    /// <summary>
    /// Conduct Test
    /// </summary>
    /// <param name="errors"></param>
    /// <returns></returns>
    public virtual bool Test(Collection<DriverValidationError> errors)
    {
        return false;
    }

    /// <summary>
    /// Get Passthrough
    /// </summary>
    /// <param name="dat"></param>
    /// <returns></returns>
    public byte[] GetData(byte[] dat)
    {
        return null;
    }

    /// <summary>
    /// Put Passthrough
    /// </summary>
    /// <param name="dat"></param>
    /// <returns></returns>
    public byte[] PutData(byte[] dat)
    {
        return null;
    }

    /// <summary>
    /// Get Passthrough to Driver
    /// </summary>
    /// <param name="msg"></param>
    /// <returns></returns>
    public string Get(string msg)
    {
        return null;
    }


    /// <summary>
    /// Put Passthrough to Driver
    /// </summary>
    /// <param name="cmd"></param>
    /// <returns></returns>
    public string Put(string cmd)
    {
        return null;
    }

}
