/*
 * Models the PidOptions XML request: a ver attribute, an Opts element with capture counts, types
 * and settings, a Demo element with Pi, Pa and Pfa children, and CustOpts with repeated Param
 * entries. Constructors create Opts, Demo and CustOpts, and Demo creates its three children. An
 * input that leaves out one of these elements therefore still gives a non-null object after
 * Deserialize. Several settings keep a default whenever they are assigned null or empty. An
 * attribute written as an empty value, such as fCount="", therefore reads back as its default and
 * not as an empty string.
 */
using System.Collections.Generic;
using System.Xml.Serialization;

namespace QuasaVo.RDService.Entities
{
    [XmlRoot(ElementName = "PidOptions")]
    public class PidOptions
    {
        internal PidOptions()
        {
            this.Opts = new Opts();
            this.Demo = new Demo();
            this.CustOpts = new CustOpts();
        }
        
        /// <summary>
        /// Defaults to 1.0.
        /// </summary>
        string version = "1.0";
        [XmlAttribute(AttributeName = "ver")]
        public string Version
        {
            get => this.version;
            // Keeps the current value on null or empty input, so a missing or empty ver both read
            // as 1.0. Any other text, even whitespace, replaces it unchecked.
            set => this.version = string.IsNullOrEmpty(value) ? this.version : value;
        }
        [XmlElement(ElementName = "Opts")]
        public Opts Opts { get; set; }
        [XmlElement(ElementName = "Demo")]
        public Demo Demo { get; set; }
        [XmlElement(ElementName = "CustOpts")]
        public CustOpts CustOpts { get; set; }
    }


    /// <summary>
    /// Nothing here parses or range-checks a value; for example, fCount="abc" is stored as given.
    /// </summary>
    [XmlType(TypeName = "Opts")]
    public class Opts
    {
        internal Opts() { }

        /// <summary>
        /// Counts and types default to "0" and ignore null or empty assignments. For example,
        /// fCount="" leaves "0", while fCount="2" stores "2".
        /// </summary>
        private string fingerCount = "0";
        [XmlAttribute(AttributeName = "fCount")]
        public string FingerCount
        {
            get => this.fingerCount;
            set => this.fingerCount = string.IsNullOrEmpty(value) ? this.fingerCount : value;
        }

        private string fingerType = "0";
        [XmlAttribute(AttributeName = "fType")]
        public string FingerType
        {
            get => this.fingerType;
            set => this.fingerType = string.IsNullOrEmpty(value) ? this.fingerType : value;
        }

        private string irisCount = "0";
        [XmlAttribute(AttributeName = "iCount")]
        public string IrisCount
        {
            get => this.irisCount;
            set => this.irisCount = string.IsNullOrEmpty(value) ? this.irisCount : value;
        }

        private string irisType = "0";
        [XmlAttribute(AttributeName = "iType")]
        public string IrisType
        {
            get => this.irisType;
            set => this.irisType = string.IsNullOrEmpty(value) ? this.irisType : value;
        }

        private string photoCount = "0";
        [XmlAttribute(AttributeName = "pCount")]
        public string PhotoCount
        {
            get => this.photoCount;
            set => this.photoCount = string.IsNullOrEmpty(value) ? this.photoCount : value;
        }

        private string photoType = "0";
        [XmlAttribute(AttributeName = "pType")]
        public string PhotoType
        {
            get => this.photoType;
            set => this.photoType = string.IsNullOrEmpty(value) ? this.photoType : value;
        }
        /// <summary>
        /// Format, pidVer, otp, wadh and posh have plain setters and no default. They stay null
        /// when the attribute is absent, and an empty attribute is stored as an empty string.
        /// </summary>
        [XmlAttribute(AttributeName = "format")]
        public string Format { get; set; }
        [XmlAttribute("pidVer")]
        public string PidVersion { get; set; }
        
        /// <summary>
        /// Defaults to "10000" and keeps that under the same keep-on-empty rule.
        /// </summary>
        private string timeout = "10000";
        [XmlAttribute("timeout")]
        public string Timeout
        {
            get => this.timeout;
            set => this.timeout = string.IsNullOrEmpty(value) ? this.timeout : value;
        }
        [XmlAttribute("otp")]
        public string Otp { get; set; }
        [XmlAttribute("wadh")]
        public string Wadh { get; set; }

        /// <summary>
        /// env defaults to P under the same keep-on-empty rule.
        /// </summary>
        private string environment = "P";
        [XmlAttribute("env")]
        public string Environment
        {
            get => this.environment;
            set => this.environment = string.IsNullOrEmpty(value) ? this.environment : value;
        }
        [XmlAttribute("posh")]
        public string Posh { get; set; }
    }

    /// <summary>
    /// Param entries repeat directly under CustOpts with no wrapper element; the constructor does
    /// not create the list.
    /// </summary>
    [XmlType(TypeName = "CustOpts")]
    public class CustOpts
    {
        internal CustOpts() { }
        [XmlElement(ElementName = "Param")]
        public List<Param> Param { get; set; }
    }

    [XmlType(TypeName = "Param")]
    public class Param
    {
        internal Param() { }
        [XmlAttribute(AttributeName = "name")]
        public string Name { get; set; }
        [XmlAttribute(AttributeName = "value")]
        public string Value { get; set; }
    }

    /// <summary>
    /// Because the constructor creates Pi, Pa and Pfa, each serializes as an element even with no
    /// attributes set. lang is a public field and stays null, and unwritten, until set.
    /// </summary>
    [XmlType(TypeName = "Demo")]
    public class Demo
    {
        [XmlElement(ElementName = "Pi")]
        public Pi Pi { get; set; }
        [XmlElement(ElementName = "Pa")]
        public Pa Pa { get; set; }
        [XmlElement(ElementName = "Pfa")]
        public Pfa Pfa { get; set; }
        [XmlAttribute(AttributeName = "lang")]
        public string Lang;

        internal Demo()
        {
            this.Pi = new Pi();
            this.Pa = new Pa();
            this.Pfa = new Pfa();
        }
    }

    /// <summary>
    /// Every attribute here, as in Pfa and Pi, is an optional string left null until set and
    /// omitted while null; values such as pc are not checked.
    /// </summary>
    [XmlType(TypeName = "Pa")]
    public class Pa
    {
        [XmlAttribute(AttributeName = "ms")]
        public string MatchStrategy { get; set; }
        [XmlAttribute(AttributeName = "co")]
        public string CareOf { get; set; }
        [XmlAttribute(AttributeName = "house")]
        public string House { get; set; }
        [XmlAttribute(AttributeName = "street")]
        public string Street { get; set; }
        [XmlAttribute(AttributeName = "lm")]
        public string Landmark { get; set; }
        [XmlAttribute(AttributeName = "loc")]
        public string Locality { get; set; }
        [XmlAttribute(AttributeName = "vtc")]
        public string City { get; set; }
        [XmlAttribute(AttributeName = "po")]
        public string PoName { get; set; }
        [XmlAttribute(AttributeName = "subdist")]
        public string SubDistrict { get; set; }
        [XmlAttribute(AttributeName = "dist")]
        public string District { get; set; }
        [XmlAttribute(AttributeName = "state")]
        public string State { get; set; }
        [XmlAttribute(AttributeName = "pc")]
        public string PinCode { get; set; }
        [XmlAttribute(AttributeName = "country")]
        public string Country { get; set; }

        internal Pa() { }
    }

    /// <summary>
    /// mv and lmv are stored as text like the rest; no percentage range is enforced.
    /// </summary>
    [XmlType(TypeName = "Pfa")]
    public class Pfa
    {
        [XmlAttribute(AttributeName = "ms")]
        public string MatchStrategy { get; set; }
        [XmlAttribute(AttributeName = "av")]
        public string Address { get; set; }
        [XmlAttribute(AttributeName = "mv")]
        public string MatchAddressPercentage { get; set; }
        [XmlAttribute(AttributeName = "lav")]
        public string LocalAddress { get; set; }
        [XmlAttribute(AttributeName = "lmv")]
        public string MatchLocalAddressPercentage { get; set; }

        internal Pfa() { }
    }

    [XmlType(TypeName = "Pi")]
    public class Pi
    {
        [XmlAttribute(AttributeName = "ms")]
        public string MatchStrategy { get; set; }
        [XmlAttribute(AttributeName = "name")]
        public string Name { get; set; }
        [XmlAttribute(AttributeName = "mv")]
        public string MatchNamePercentage { get; set; }
        [XmlAttribute(AttributeName = "lname")]
        public string LocalName { get; set; }
        [XmlAttribute(AttributeName = "lmv")]
        public string MatchLocalNamePercentage { get; set; }
        [XmlAttribute(AttributeName = "gender")]
        public string Gender { get; set; }
        [XmlAttribute(AttributeName = "dob")]
        public string Dob { get; set; }
        [XmlAttribute(AttributeName = "dobt")]
        public string Dobt { get; set; }
        [XmlAttribute(AttributeName = "age")]
        public string Age { get; set; }
        [XmlAttribute(AttributeName = "phone")]
        public string Phone { get; set; }
        [XmlAttribute(AttributeName = "email")]
        public string Email { get; set; }

        internal Pi() { }
    }
}
