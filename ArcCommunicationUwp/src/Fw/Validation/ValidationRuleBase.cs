/*
 * Base for firmware validation rules: Execute calls the overridable OnExecute, which by default
 * returns NO_ERROR, so a rule that does not override it always passes.
 */
using System;
using Arc.Common.Interfaces;
using Arc.Communication.Common.Fw;

namespace Arc.Communication.Uwp.Fw.Validation
{
    public class ValidationRuleBase : IValidationRule
    {
        public String Name { get; }
        protected ILoggingFactory LoggingFactory { get; }
        protected IFileHandler FileHandler { get; }
        /// <summary>
        /// Settable so each derived rule assigns a logger tagged with its own type in its
        /// constructor.
        /// </summary>
        protected ILoggingAdapter Logger { get; set; }

        public ValidationRuleBase(String name,
                                  IFileHandler fileHandler,
                                  ILoggingFactory loggingFactory)
        {
            Name = name;
            FileHandler = fileHandler;
            LoggingFactory = loggingFactory;
        }

        public int Execute()
        {
            return OnExecute();
        }

        protected virtual int OnExecute()
        {
            return (int)Error.NO_ERROR;
        }
    }
}
