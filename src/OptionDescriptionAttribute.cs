using System;

namespace AlgoInfSLS32A
{
    /// <summary>
    /// Attribute to describe an option
    /// </summary>
    public class OptionDescriptionAttribute : Attribute
    {
        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="description"></param>
        public OptionDescriptionAttribute(string description)
        {
        }

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="name"></param>
        /// <param name="description"></param>
        public OptionDescriptionAttribute(string name, string description) : this(description)
        {
        }
    }
}
