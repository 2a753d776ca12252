namespace Arc.Communication.Common.Fw;

/// <summary>
/// Type for specifying special functions (e.g. for bluetooth devices) according to sensor scanning dialog in Pim.
/// </summary>
public enum SpecialFunction
{
  NoSpecialFn = 0,
  UpdateSoftDevice = 1,
  /// <summary>
  /// The NoAes variants set bit 128 on the base value, for example 1 + 128 = 129.
  /// </summary>
  UpdateSoftDeviceNoAes = UpdateSoftDevice + 128,

  UpdateNrfApplication = 2,
  UpdateNrfApplicationNoAes = UpdateNrfApplication + 128,

  UpdateStmApplication = 3,
  UpdateStmApplicationNoAes = UpdateStmApplication + 128,

  /// <summary>
  /// Plain value 4 with no NoAes variant.
  /// </summary>
  FwUpdateFinish = 4
}
