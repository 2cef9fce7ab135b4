using Crestron.SimplSharp.CrestronXmlLinq;

using Janus.Debug;
using Janus.Utils;

using System.Linq;
using System;
using System.Collections.Generic;

namespace Janus.Xml
{
    // SSharp XML Processing
	////////////////////////////////////////////////////////////////////////
    internal class Element
    {
        protected static readonly Debug.Debug DBG = new Debug.Debug(typeof(Element).FullName);

        protected XElement _element = null;

        public Element():this(false)
        {
        }

        public string Name
        {
            get {
                return this._element.Name.ToString();
            }
        }

        public Element(bool enableDebug)
        {
        }

        public Element(string key):this()
        {
            this._element = new XElement(key);
        }

        /// <summary>
        /// Constructor that accepts a key and value
        /// </summary>
        /// <param name="key"></param>
        /// <param name="value"></param>
        public Element(string key, string value) : this()
        {
            this._element = new XElement(key);
            this._element.Value = value;
        }

        public Element(string key, bool value)
            : this()
        {
            this._element = new XElement(key);
            this._element.Value = value.ToString().ToLower();
        }

        public Element(string key, List<Element> values)
            : this()
        {
            this._element = new XElement(key);
            this._element.Name = key;
            this._element.Add(values.Select(el => el.GetXElement()).ToList()); 
        }

        public Element(XElement element):this()
        {
            this._element = element;
        }

        /// <summary>
        /// Parses an xml string into an element
        /// </summary>
        /// <param name="xml">xml string</param>
        /// <returns>Element element</returns>
        public static Element Parse(String xml)
        {
            // Load xml element
            XElement xelem = XElement.Parse(xml);

            // Return Element
            return new Element(xelem);
        }


        // -- custom Element Functions -- //

        /// <summary>
        /// Returns the element by its given full name  
        /// </summary>
        /// <param name="fullName">full name (including any prents using the '.' as sepator</param>
        /// <returns>Element element</returns>
        public Element GetElement(string fullName)
        {
            if (this.IsNull())
                return new Element();

            XElement next = null;
            XNamespace ns = this._element.GetDefaultNamespace();
            foreach (string key in fullName.Split('.'))
            {
                if (next == null)
                {
                    next = this._element.Element(ns + key);
                }
                else
                {
                    next = next.Element(ns + key);
                }

                if (next == null)
                    break;
            }

            if (next == null)
            {
                return new Element();
            }
            return new Element(next);
        }


        /// <summary>
        /// Get a list of Elements from that match the provided name
        /// </summary>
        /// <param name="name"></param>
        /// <returns></returns>
        public List<Element> GetElementList(string name)
        {
            if (this.IsNull())
                return new List<Element>();

            // Named in the default namespace, as GetElement does
            return this._element.Elements(this._element.GetDefaultNamespace() + name).Select(xElement => new Element(xElement)).ToList();
        }

        // Get a list of all child elements
        public List<Element> GetElementList()
        {
            if (this.IsNull())
                return new List<Element>();

            return this._element.Elements().Select(xElement => new Element(xElement)).ToList();
        }



        //// -- get value execution functions -- //

        /// <summary>
        /// Get the value of the Element as a string if it exists.
        /// </summary>
        /// <returns>string or null</returns>
        string GetValue()
        {
            if (IsNull())
            {
                DBG.d("Cannot get value from null");
                return null;
            }
            return this._element.Value;
        }

		/// <summary>
		/// Get the value of the Element as a string
		/// </summary>
		public string GetValueAsString()
		{

            return GetValue();
		}


		/// <summary>
		/// Get the value of the Element as an Int
		/// </summary>
		public int? GetValueAsInt()
		{
            String value = GetValue();

            if (value != null)
            {

                int? val = Int.ParseOrNull(value);

                if (val == null)
                    DBG.d("Unable to parse \"" + value + "\" as int");

                return val;
            }

            DBG.d("Unable to parse null as int");
            return null;
		}

		/// <summary>
		/// Get the value of the Element as a UInt16
		/// </summary>
		public ushort? GetValueAsUInt16()
		{
			String value = GetValue();

			if (value != null)
			{
				ushort? val = Utils.UInt16.ParseOrNull(value);

				if (val == null)
					DBG.d("Unable to parse \"" + value + "\" as uint16");

				return val;
			}

			DBG.d("Unable to parse null as uint16");
			return null;
		}

		/// <summary>
		/// Get the value of the Element as a long
		/// </summary>
		public long? GetValueAsLong()
		{
            String value = GetValue();
            
            if (value != null)
            {
                long? val = Long.ParseOrNull(value);

                if (val == null)
                    DBG.d("Unable to parse \"" + value + "\" as long");

                return val;
            }

            DBG.d("Unable to parse null as long");
            return null;
		}

		public bool? GetValueAsBoolean()
		{
            String value = GetValue();

            if (value != null)
            {
                bool? val = Utils.Boolean.ParseOrNull(value);
                
                if (val == null)
                    DBG.d("Unable to parse \"" + value + "\" as bool");

                return val;
            }

            DBG.d("Unable to parse null as bool");
            return null;
		}



        /// <summary>
        /// Get an attribute value 
        /// </summary>
        /// <param name="attributeKey"></param>
        /// <returns></returns>
        public String GetAttribute(String attributeKey)
        {
            if(IsNull() || attributeKey == null)
			    return null;

            XAttribute attribute = _element.Attribute(attributeKey);

            if(attribute == null)
            {
                DBG.d(String.Format("Unable to get attribute \"{0}\" from element \"{1}\"", attributeKey, Name ?? "null"));
                return null;
            }
            
            return attribute.Value;
        }



		/// <summary>
		/// Get an attribute and return as int if exists
		/// </summary>
		/// <param name="attributeKey"></param>
		/// <returns></returns>
		public int? GetAttributeAsInt(String attributeKey)
		{
			String attribute = GetAttribute(attributeKey);

			if (attribute != null)
			{
				int? val = Int.ParseOrNull(attribute);

				if(val == null)
					DBG.d("Unable to parse \"" + attribute + "\" as int");

				return val;
			}


			DBG.d("Unable to parse null as int");
			return null;
		}

		/// <summary>
		/// Get an attribute and return as bool if exists
		/// </summary>
		/// <param name="attributeKey"></param>
		/// <returns></returns>
		public bool? GetAttributeAsBool(String attributeKey)
		{
			String attribute = GetAttribute(attributeKey);

			if (attribute != null)
			{
				bool? val = Utils.Boolean.ParseOrNull(attribute);

				if (val == null)
					DBG.d("Unable to parse \"" + attribute + "\" as bool");

				return val;
			}

			DBG.d("Unable to parse null as bool");
			return null;
		}



        // -- Set Value functions -- //

		/// <summary>
		/// Set an XML Attribute
		/// </summary>
		/// <param name="key"></param>
		/// <param name="value"></param>
		public void SetAttribute(String key, String value)
		{
            if (!IsNull())
            {
                this._element.SetAttributeValue(key, value); // adds it, or replaces the value it has
            }
		}

		public void SetValue(String key, Element value)
		{
		}




        // -- Misc Functions -- //
        public XElement GetXElement()
        {
            return _element;
        }

        /// <summary>
        /// Get an XML string representation of the object
        /// </summary>
        /// <returns></returns>
        public override String ToString()
        {
            // Wrap the elemnt into and XDoc
            XDocument doc = new XDocument();
            doc.Add(_element);
            
            // Stringify
            return doc.ToString();
        }

        /// <summary>
        /// Add an element into the element
        /// </summary>
        /// <param name="el"></param>
        public void Add(Element el)
        {
            if (!IsNull())
            {
                this._element.Add(el.GetXElement());
            }
        }

        /// <summary>
        /// Check if the element is null
        /// </summary>
        /// <returns></returns>
        public bool IsNull()
        {
            return this._element == null;
        }
    }
}
