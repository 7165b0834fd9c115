namespace Common.Models
{
    /// <summary>
    /// Sample data model
    /// </summary>
    public class SampleModel
    {
        private const string ModelDefaultConstant = "Default";
        private const string ModelDefaultPrefixConstant = "Prefix";

        /// <summary>
        /// Public Simple Property
        /// </summary>
        public string PublicSimpleProperty { get; set; }

        /// <summary>
        /// Public Extended Property
        /// </summary>
        public string PublicExtendedProperty
        {
            get
            {
                return publicExtendedProperty;
            }

            set
            {
                // Every assigned value gets the prefix. For example, setting "x" yields "Prefixx".
                publicExtendedProperty = $"{ModelDefaultPrefixConstant}{value}";
            }
        }

        /// <summary>
        /// The initial value is returned without the prefix until the setter runs.
        /// </summary>
        private string publicExtendedProperty = ModelDefaultConstant;

        /// <summary>
        /// Blank contructor
        /// </summary>
        public SampleModel()
        {
        }

        /// <summary>
        /// Default contructor
        /// </summary>
        public SampleModel(string defaultValue)
        {
            PublicSimpleProperty = defaultValue;
        }
    }
}
