/*
 * Defines a Property record with a name, a type tag, a rank, a parent propset and a built-in id,
 * plus four subclasses for string, boolean, real and integer values. Each subclass appends its
 * value to ToKey. This lets propset's sorted dictionary keep separate entries for properties that
 * share a name but hold different values. String and boolean constructors fix the type tag. Real
 * and integer constructors take it from the caller, and the SolreLio writer later switches on that
 * tag.
 */
using System;

namespace Brimeto.Technology.RevitTrbTranslator.Metadata
{
    [Serializable]
    class Property
    {
        public string property_name { get; set; }
        public string property_type { get; set; }

        public int rank { get; set; }

        /// <summary>
        /// Wraps the public _propset field, which the subclass constructors assign directly instead
        /// of going through this setter.
        /// </summary>
        public propset parent_propertyset
        {
            get => _propset;
            set => _propset = value;

        }
        public int RevitBuiltInID { get; set; }
        public propset _propset = null;

        public Property()
        {
            RevitBuiltInID = 0;
        }

        /// <summary>
        /// Concatenates with no separator. For example, name "Width", type "STRING" and id 0 give
        /// "WidthSTRING0".
        /// </summary>
        public virtual string ToKey() { return property_name + property_type + RevitBuiltInID.ToString(); }
    }

    class PropertyString : Property
    {
        private string _string_value = "";
        protected PropertyString()
        {
            property_type = "STRING";
        }

        public PropertyString(propset propertyset)
        {
            _propset = propertyset;
            property_type = "STRING";
        }

        public PropertyString(string property_name, int rank, propset propertyset, string string_value)
        {
            this.property_name = property_name;
            this.property_type = "STRING";
            this.rank = rank;
            this._propset = propertyset;
            this.string_value = string_value;
        }

        public string  string_value 
        { 
            get
            {
                return _string_value;
            }
            set
            {
                // A null assignment is ignored and keeps the previous value, which starts as "".
                // So the getter never returns null.
                if (value != null)
                {
                    _string_value = value;
                }             
            }
        }

        /// <summary>
        /// Continuing the example above, a value of "A" gives the key "WidthSTRING0A".
        /// </summary>
        public override string ToKey() { return base.ToKey() + _string_value; }

    }

    class PropertyBoolean : Property
    {
        protected PropertyBoolean()
        {
            property_type = "BOOLEAN";
        }

        public PropertyBoolean(propset propertyset)
        {
            _propset = propertyset;
            property_type = "BOOLEAN";
        }

        public PropertyBoolean(string property_name, int rank, propset propertyset, bool boolean_value)
        {
            this.property_name = property_name;
            this.property_type = "BOOLEAN";
            this.rank = rank;
            this._propset = propertyset;
            this.boolean_value = boolean_value;
        }

        public bool boolean_value { get; set; }

        /// <summary>
        /// bool.ToString appends "True" or "False".
        /// </summary>
        public override string ToKey() { return base.ToKey()+ boolean_value.ToString(); }

    }

    class PropertyReal : Property
    {
        protected PropertyReal()
        {
        }
        /// <summary>
        /// Leaves property_type null, so the base key gets nothing for the type.
        /// </summary>
        public PropertyReal(propset propertyset)
        {
            _propset = propertyset;
        }

        public PropertyReal(string property_name, string property_type, int rank, propset propertyset, double real_value)
        {
            this.property_name = property_name;
            this.property_type = property_type;
            this.rank = rank;
            this._propset = propertyset;
            this.real_value = real_value;
        }

        public double real_value { get; set; }

        /// <summary>
        /// "F6" rounds to six decimals, so 0.1234567 contributes "0.123457". Two values that differ
        /// only past the sixth decimal produce the same key.
        /// </summary>
        public override string ToKey() { return base.ToKey() + real_value.ToString("F6"); }
    }

    class PropertyInteger : Property
    {
        protected PropertyInteger()
        {
        }
        /// <summary>
        /// Leaves property_type null, so the base key gets nothing for the type.
        /// </summary>
        public PropertyInteger(propset propertyset)
        {
            _propset = propertyset;
        }

        public PropertyInteger(string property_name, string property_type, int rank, propset propertyset, int integer_value)
        {
            this.property_name = property_name;
            this.property_type = property_type;
            this.rank = rank;
            this._propset = propertyset;
            this.integer_value = integer_value;
        }

        public int integer_value { get; set; }

        public override string ToKey() { return base.ToKey() + integer_value.ToString(); }
    }
}
