using System;
using System.ComponentModel;
using GeocodeAddin.Properties;

namespace GeocodeAddin.Utility
{
    /// <summary>
    /// A description looked up in the add-in's resources by key, so that GetEnumDescription and
    /// the task log show text in the user's language.
    /// </summary>
    [AttributeUsage(AttributeTargets.Field | AttributeTargets.Property)]
    public class LocalizedDescriptionAttribute : DescriptionAttribute
    {
        private readonly string _resourceKey;

        public LocalizedDescriptionAttribute(string resourceKey)
        {
            _resourceKey = resourceKey;
        }

        /// <summary>
        /// The resource text of the key, in the user's language.
        /// </summary>
        public override string Description
        {
            get { return Resources.ResourceManager.GetString(_resourceKey, Resources.Culture); }
        }
    }
}
