/*
 * Loads the UI text for the configured culture into a dictionary once, when the provider is
 * constructed. The culture name picks a subfolder under the application base directory, with
 * "en-US" for anything other than German. Each "item" element with a non-empty id becomes one
 * entry. GetMessage returns an empty string for any id that is not found. If the resource file is
 * missing, the dictionary stays empty and every lookup returns an empty string.
 */
using System;
using System.Collections.Generic;
using BusinessLayer.Common.Messaging;
using BusinessLayer.Configurations;
using System.Xml;
using System.Xml.Linq;
using ZetaLongPaths;

namespace MSIGeneratorWPF.Messaging
{
   internal class MsiGeneratorMessageProvider : IMessageProvider
   {
      private readonly Dictionary<string, string> _text = new Dictionary<string, string>();


      public MsiGeneratorMessageProvider()
      {
         string currentCultFlider = null;
         switch (GeneralConfiguration.CurrentUICulture)
         {
            case "English":
               currentCultFlider = "en-US";
               break;
            case "German":
               currentCultFlider = "de";
               break;
            default:
               currentCultFlider = "en-US";
               break;
         }

         string filePath = ZlpPathHelper.Combine(AppDomain.CurrentDomain.BaseDirectory, currentCultFlider);
         filePath = ZlpPathHelper.Combine(filePath, "MSIGenerator.resources.xml");

         if (ZlpIOHelper.FileExists(filePath))
         {
            XDocument docOut;
            using (XmlTextReader reader = new XmlTextReader(filePath))
            {
               // With no resolver, external entities and DTDs named in the file are not fetched
               // while it is parsed.
               reader.XmlResolver = null;
               docOut = XDocument.Load(reader, LoadOptions.None);
            }

            if (docOut.Root != null)
            {
               foreach (XElement messageItem in docOut.Root.Elements("item"))
               {
                  XAttribute idAttr = messageItem.Attribute("id");
                  XAttribute valueAttr = messageItem.Attribute("value");


                  if (idAttr != null && !(string.IsNullOrEmpty(idAttr.Value)))
                  {
                     string messageKey = idAttr.Value;
                     // A missing or empty value attribute is stored as an empty string, which
                     // GetMessage cannot tell apart from an unknown id.
                     string messageValue = (valueAttr != null &&
                                            !(string.IsNullOrEmpty(valueAttr.Value)))
                        ? valueAttr.Value
                        : "";

                     // Dictionary.Add throws on a repeated id, so a duplicate in the file makes
                     // the constructor fail.
                     _text.Add(messageKey, messageValue);
                  }
               }
            }
         }
      }

      public string GetMessage(string id)
      {
         return (!_text.ContainsKey(id)) ? string.Empty : _text[id];
      }
   }

}
