/*
 * Describes a unit as serializable objects: parts that hold connections, where every object
 * carries a list of properties looked up by id with string values. Values are stored as
 * invariant-culture strings and converted on each read and write through TypeDescriptor
 * converters. AHU_Connection's typed accessors all route through AHU_Properties lookups, so a flow
 * or pressure value lives in the property list, not in a field. The computed accessors are marked
 * XmlIgnore so that XML output carries only the raw fields and property entries.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.Serialization;
using System.Windows;
using System.Windows.Media.Media3D;
using System.Xml;
using System.Xml.Serialization;
using Welvidor.Utils;
using ApplicationException = Welvidor.Utils.ApplicationException;

namespace Welvidor.CADAHU
{
    [DataContract]
    public class AHU_Object
    {
        /// <summary>
        /// Indicates the CADAHU standard Product Code
        /// </summary>
        [DataMember(Name="ProductCode")]
        [XmlElement(ElementName="ProductCode")]
        public string ProductCode;
        [DataMember]
        public string ID = string.Empty;
        /// <summary>
        /// Indicates the properties of CADAHU object
        /// </summary>
        [DataMember(Name="prop")]
        [XmlElement(ElementName="prop")]
        public AHU_Properties Properties = new AHU_Properties();
        /// <summary>
        /// Delegates to the id constructor, so a default object has an empty ID and an empty
        /// ProductCode.
        /// </summary>
        public AHU_Object() : this(string.Empty)
        {
        }
        public AHU_Object(string id)
        {
            ID = id;
            ProductCode = "";
        }

    }
    [DataContract]
    public class AHU_Connection: AHU_Object
    {
        /// <summary>
        /// Matched as lowercase substrings by IsFlowInsideUnit, so stored SystemType values may
        /// differ in case or carry a suffix.
        /// </summary>
        public const string SYSTEM_TYPE_SUPPLY = "supply";
        public const string SYSTEM_TYPE_OUTDOOR = "outdoor";
        public const string SYSTEM_TYPE_EXTRACT = "extract";
        public const string SYSTEM_TYPE_EXHAUST = "exhaust";
        [DataMember]
        public double Dim1;
        [DataMember]
        public double Dim2;
        [DataMember]
        public string SystemType = string.Empty;
        [DataMember]
        public string ConnectionType = string.Empty;
        /// <summary>
        /// Placement uses the main part's coordinate system, with default direction along +X and
        /// default normal along +Z.
        /// </summary>
        [DataMember]
        public Point3D PositionInMainPartCS = new Point3D(0, 0, 0);
        [DataMember]
        public Vector3D DirectionInMainPartCS = new Vector3D(1, 0, 0);
        [DataMember]
        public Vector3D NormalInMainPartCS = new Vector3D(0, 0, 1);
        /// <summary>
        /// The base default constructor runs first; only the connection type is set here, and the
        /// dimensions stay 0.
        /// </summary>
        public AHU_Connection()
        {
            ConnectionType = "duct";
        }
        public AHU_Connection(string id) : base(id)
        {
            ConnectionType = "duct";
        }
        public AHU_Connection(string id, String system_type, double dim1, double dim2, Point3D pos_mp, Vector3D dir_mp,
            Vector3D nor_mp, string connection_type) : base(id)
        {
            Dim1 = dim1;
            Dim2 = dim2;
            SystemType = system_type;
            PositionInMainPartCS = pos_mp;
            DirectionInMainPartCS = dir_mp;
            NormalInMainPartCS = nor_mp;
            // A null or empty connection type falls back to "duct", matching the other
            // constructors.
            if (string.IsNullOrEmpty(connection_type))
                connection_type = "duct";
            ConnectionType = connection_type;
        }
        /// <summary>
        /// Diameter and Width both map onto Dim1. Their setters are private, so callers must change
        /// dimensions through SetRoundDimensions or SetRectangularDimensions.
        /// </summary>
        [XmlIgnore]
        public double Diameter
        {
            get { return Dim1; }
            // Zeroing Dim2 is what makes IsCircular report true after SetRoundDimensions.
            private set { Dim1 = value; Dim2 = 0; }
        }
        [XmlIgnore]
        public double Width
        {
            get { return Dim1; }
            private set { Dim1 = value; }
        }
        [XmlIgnore]
        public double Height
        {
            get { return Dim2; }
            private set { Dim2 = value; }
        }
        public void SetRoundDimensions(double _Diameter)
        {
            Diameter = _Diameter;
        }
        public void SetRectangularDimensions(double _Width, double _Height)
        {
            Width = _Width;
            Height = _Height;
        }
        public bool IsCircular()
        {
            // Shape is inferred from Dim2 alone, with a tolerance of 0.001. For example, 250 by
            // 0.0005 counts as circular, while 400 by 200 is rectangular.
            return Math.Abs(Dim2) < 0.001;
        }
        public bool IsFlowInsideUnit()
        {
            string str = SystemType.ToLowerInvariant();
            // The match is a case-insensitive substring test. "Extract_1" and "OUTDOOR" give true,
            // while "supply" or an empty string gives false.
            return str.Contains(SYSTEM_TYPE_EXTRACT) || str.Contains(SYSTEM_TYPE_OUTDOOR);
        }
        [XmlIgnore]
        public double Qv_set_ls
        {
            get { return Properties.GetPropertyValue<double>("Qv_set_ls", 0); }
            set
            {
                // Adding the entry first lets SetPropertyValue find it by id, so the value is
                // stored in the list.
                if (!Properties.HasProperty("Qv_set_ls"))
                    Properties.Add(new AHU_Property("Qv_set_ls", "Flow", "", "l/s"));
                Properties.SetPropertyValue<double>("Qv_set_ls", value);
            }
        }
        [XmlIgnore]
        public double dp_set_Pa
        {
            get { return Properties.GetPropertyValue<double>("dp_set_Pa", 0); }
            set
            {
                if (!Properties.HasProperty("dp_set_Pa"))
                    Properties.Add(new AHU_Property("dp_set_Pa", "Pressure drop", "", "Pa"));
                Properties.SetPropertyValue<double>("dp_set_Pa", value);
            }
        }
        [XmlIgnore]
        public double P_heating_W
        {
            get { return Properties.GetPropertyValue<double>("P_heating_W", 0); }
            set
            {
                if (!Properties.HasProperty("P_heating_W"))
                    Properties.Add(new AHU_Property("P_heating_W", "Heating power", "", "W"));
                Properties.SetPropertyValue<double>("P_heating_W", value);
            }
        }
        [XmlIgnore]
        public List<double> SoundAttenuation_dB
        { get { return TypeConversion.GetListFromSpaceDelimitedString<double>(Properties.GetPropertyValue<string>("SoundAttenuation_dB", "")); } }
        [XmlIgnore]
        public List<double> SoundGeneration_dB
        { get { return TypeConversion.GetListFromSpaceDelimitedString<double>(Properties.GetPropertyValue<string>("SoundGeneration_dB", "")); } }
        [XmlIgnore]
        public double DpCurve_Qv_ls
        { get { return Properties.GetPropertyValue<double>("DpCurve_Qv_ls", 0); } }
        [XmlIgnore]
        public double DpCurve_dp_Pa
        { get { return Properties.GetPropertyValue<double>("DpCurve_dp_Pa", 0); } }
    }
    /// <summary>
    /// Each lookup is a linear search of the list by ID.
    /// </summary>
    public class AHU_Properties : List<AHU_Property>
    {
        public AHU_Properties(): base()
        {
        }
        public bool HasProperty(string _id)
        {
            // IDs are compared with case-sensitive ordinal equality. If IDs are duplicated, Find
            // returns the first match.
            return Exists(p => p.ID == _id);
        }
        public AHU_Property GetProperty(string _id)
        {
            return  Find(p => p.ID == _id);
        }
        public void SetPropertyValue<T>(string _id, T _val)
        {
            // Only a property found in this list is updated in place.
            AHU_Property property = GetProperty(_id);
            if(property == null)
                property = new AHU_Property(_id, "", "", "");
            property.SetValue<T>(_val);
        }
        public T GetPropertyValue<T>(string _id)
        {
            AHU_Property property = GetProperty(_id);
            if (property != null)
                return property.GetValue<T>();
            // Use the overload that takes a default when a missing id is expected, because this
            // one throws.
            throw new ApplicationException(String.Format("GetPropertyValue: Property with id={0} do not exist", _id));
        }
        public T GetPropertyValue<T>(string _id, T _default_value)
        {
            AHU_Property property = GetProperty(_id);
            if (property != null)
                return property.GetValue<T>();
            return _default_value;
        }
    }
    public class AHU_Parts : List<AHU_Part>
    {
        /// <summary>
        /// Holds property entries for the part collection as a whole, separate from each part's own
        /// list.
        /// </summary>
        [DataMember(Name = "Properties")]
        [XmlElement(ElementName = "Property")]
        public AHU_Properties Properties = new AHU_Properties();

        public AHU_Parts():base() 
        {

        }
    }
    [DataContract]
    public class AHU_Property
    {
        [DataMember(IsRequired=false, Name="id")]
        [XmlAttribute(AttributeName="id")]
        public string ID { get; set; }
        [DataMember(IsRequired = false, Name = "d")]
        [XmlAttribute(AttributeName="d")]
        public string Description { get; set; }
        [DataMember(IsRequired = false, Name = "v")]
        [XmlAttribute(AttributeName="v")]
        public string Value { get; set; }
        [DataMember(IsRequired = false, Name = "u")]
        [XmlAttribute(AttributeName="u")]
        public string Unit { get; set; }
        public AHU_Property()
        {
            ID = string.Empty;
            Description = string.Empty;
            Value = string.Empty;
            Unit = string.Empty;
        }
        public AHU_Property(string _ID, string _Description, string _Value, string _Unit)
        {
            ID = _ID;
            Description = _Description;
            Value = _Value;
            Unit = _Unit;
        }
        public void SetValue<T>(T val)
        {
            // Converting to an invariant string keeps the stored text independent of culture. For
            // example, 12.5 is stored as "12.5" even under a comma-decimal locale.
            TypeConverter converter = TypeDescriptor.GetConverter(typeof(T));
            if (converter != null)
                Value = converter.ConvertToInvariantString(val);
        }
        public T GetValue<T>()
        {
            // Supplies default(T) as the fallback, for example 0 for double or null for string.
            return GetValue<T>(default(T));
        }
        public T GetValue<T>(T _default_value)
        {
            // The default is returned only when no converter exists for T. Otherwise the result is
            // whatever the converter parses from Value.
            T retVal = _default_value;
            TypeConverter converter = TypeDescriptor.GetConverter(typeof(T));
            if (converter != null)
                retVal = (T)converter.ConvertFromInvariantString(Value);
            return retVal;
        }
    }
    [DataContract(Name="Part")]
    [XmlType("Part")]
    public class AHU_Part : AHU_Object
    {
        /// <summary>
        /// Each part owns its connections, and XML writes them as repeated "Connection" elements.
        /// </summary>
        [DataMember(Name="Connections")]
        [XmlElement(ElementName="Connection")]
        public List<AHU_Connection> Connections = new List<AHU_Connection>();
        public AHU_Part()
        {

        }
        
        public AHU_Part(string id):base(id)
        {

        }
    }

}
