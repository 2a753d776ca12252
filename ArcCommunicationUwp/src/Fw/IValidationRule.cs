/*
 * Declares a named check whose Execute returns an int.
 */
namespace Arc.Communication.Uwp.Fw
{
    internal interface IValidationRule
    {
        string Name { get; }
        int Execute();
    }
}
