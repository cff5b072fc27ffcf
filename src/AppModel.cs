using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Phone.Controls;
using Microsoft.Phone.Shell;
using System.Xml.Linq;
using System.IO.IsolatedStorage;
using System.Xml.Serialization;

namespace My_MovieDB
{
    public class AttributeCompareFilter
    {
        public string AttributeName;
        public string AttributeValue;
    }

    public class MovieDataAdvancedSearchParams
    {
        public MovieDataAdvancedSearchParams()
        {
            AttributeFilters = new List<AttributeCompareFilter>();
            StopAfterFirstResult = false;
        }

        public List<AttributeCompareFilter> AttributeFilters;
        public bool StopAfterFirstResult;
   }

    public class XMLParser
    {
        // attributeName used to get a specific named field, if not specified
        // first result will be returned.
        // Example: to get movie image links, best approach would be specifying
        // attribute name to "image" and element name to "images".
        // To get movie description, specific either "text" or "html" for attribute name.
        // advancedParams is used when you want to only to grab formatted data
        // or only want to grab specific results

        static private string GetElementAttributeString(XElement element, string attributeName)
        {
            // used to be element.FirstAttribute but that's not correct, as the
            // attributes saved with C# are not saved in same order as TMDB ...
            if (element.HasAttributes)
            {
                XAttribute result = element.FirstAttribute;

                if (attributeName.Length > 0)
                {
                    XAttribute namedResult = element.Attribute(attributeName);
                    if (namedResult != null)
                    {
                        result = namedResult;
                    }
                }

                return result.Value;
            }

            // if no attribute, return Value of element itself
            return element.Value;
        }

        /// <summary>
        /// Joins matching child values of the named element with ", "; if no child matches, the
        /// element itself is used, and a missing element gives "".
        /// </summary>
        static public string GetMovieDataString(string XMLData, string elementName,
              string attributeName = "", MovieDataAdvancedSearchParams advancedParams = null)
        {
            XDocument data = XDocument.Parse(XMLData);

            var root = data.Element("movie");
            var element = root.Element(elementName);            
            string res = "";

            if (element == null)
            {                
                return res;
            }

            int valueCount = 0;
            foreach (var obj in element.Elements())
            {
                bool attributeMatch = true;

                // special advancedParams tags we want to check
                if (advancedParams != null)
                {
                    // Every filter must match, so the filters act as an AND; a child that fails
                    // any one is skipped.
                    foreach(var filter in advancedParams.AttributeFilters)
                    {
                        string value = GetElementAttributeString(obj, filter.AttributeName);
                        if (value != filter.AttributeValue)
                        {
                            attributeMatch = false;
                            break;
                        }
                    }
                }

                if (attributeMatch)
                {
                    var value = GetElementAttributeString(obj, attributeName);
                    // Empty values are skipped so the list never holds ", , ".
                    if (value.Length > 0)
                    {
                        res += value + ", ";
                    }

                    valueCount++;
                    // Counted first, so with StopAfterFirstResult a first match is the whole
                    // result.
                    if (advancedParams != null && advancedParams.StopAfterFirstResult)
                    {
                        break;
                    }
                }
            }

            if (valueCount == 0)
            {
                var value = GetElementAttributeString(element, attributeName);
                if (value.Length > 0)
                {
                    res += value + ", ";
                }
            }

            // remove final comma in case we added
            if (res.Length > 2)
            {
                // Drops the trailing ", ", e.g. "Action, Drama, " becomes "Action, Drama".
                if (res[res.Length - 2] == ',')
                {
                    res = res.Remove(res.Length - 2); // remove comma and space as we have one more than once
                }
            }
            
            return res;
        }
    }
}
