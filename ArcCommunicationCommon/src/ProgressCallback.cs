/*
 * Callback that firmware update methods take to report progress as a float percentage.
 */
namespace Arc.Communication.Common;

public delegate void ProgressCallback(float percentageFinished);
