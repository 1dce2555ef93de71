using System;

namespace SelteRo.Common.Actions
{
    /// <summary>
    /// Marks an action member as a configurable parameter. The flags below say how its value is
    /// read, tokenized and checked.
    /// </summary>
    public class ActionParameterAttribute : Attribute
    {
        /// <summary>
        /// Key-name of the field or attribute; defaults to name of C# property or field.
        /// </summary>
        public string Name { get; set; }

        /// <summary>
        /// If true, will process any tokens in the value.
        /// </summary>
        public bool ApplyTokens { get; set; }

        /// <summary>
        /// Token-context to use when applying tokens; defaults to None.
        /// </summary>
        public TokenUtil.eTokenContext TokenContext { get; set; }

        /// <summary>
        /// Parameter is a field value (otherwise it's an attribute).
        /// </summary>
        public bool IsField { get; set; }

        /// <summary>
        /// Is this a required parameter. Throw exception if value is empty.
        /// </summary>
        public bool IsRequired { get; set; }

        public string RequiredMessage { get; set; }

        /// <summary>
        /// Is this an output token, meaning the actionResult can optionally set it.
        /// Examples: 'TestActionResult.ReturnValueLog' is an output token for the TestAction.
        /// </summary>
        public bool IsOutputToken { get; set; }

        /// <summary>
        /// Set to Instance by the constructor. Every other property keeps its type default.
        /// </summary>
        public eActionParameterScope Scope { get; set; }

        public ActionParameterAttribute()
        {
            Scope = eActionParameterScope.Instance;
        }
    }
}
