/*
 * Reads, writes and deletes named custom document properties on an Excel workbook, and reads the
 * "SkipAllElbeZoEvents" flag stored among them. Any exception raised while touching the properties
 * is handed to ExceptionPublisher.PublishEx and not rethrown, so callers get no error signal.
 * DeleteProperties and GetSkipAllElbeZoEvents both rely on ReadDocumentProperty, which returns
 * null when a property is absent. SetProperties overwrites a property that already exists and
 * otherwise adds a new string property.
 */
using Microsoft.Office.Core;
using Microsoft.Office.Interop.Excel;
using System;
using System.Collections;
using System.Diagnostics;
using ElbeZo_Office_Plugin_Library.Common;

namespace TalvaVex.Common
{
    public static class DocumentHelper
    {
        public static void SetProperties(Workbook currentWorkbook, string propertyName,
                    string propertyValue)
        {
            // Both the workbook and its property collection must be non-null, or the call silently
            // does nothing.
            if (currentWorkbook != null && currentWorkbook.CustomDocumentProperties != null)
            {
                try
                {
                    DocumentProperties properties;
                    properties = currentWorkbook.CustomDocumentProperties;
                    if (properties.Count > 0)
                    {
                        bool isPresent = false;
                        
                        // Names are compared with an exact, case-sensitive string match, and only
                        // the first match is overwritten.
                        foreach (DocumentProperty property in properties)
                        {
                            if (property.Name == propertyName)
                            {
                                property.Value = propertyValue;
                                isPresent = true;
                                break;
                            }
                        }
                        if (!isPresent)
                        {
                            // The new property is string-typed and not linked to content, which is
                            // what the false argument sets.
                            properties.Add(propertyName, false, MsoDocProperties.msoPropertyTypeString, propertyValue);
                        }
                    }
                    else
                    {
                        // An empty collection skips the search and adds the property straight
                        // away.
                        properties.Add(propertyName, false, MsoDocProperties.msoPropertyTypeString, propertyValue);
                    }
                }
                catch (Exception e)
                {
                    // Because the error is only published, a failed write looks the same to the
                    // caller as a successful one.
                    ExceptionPublisher.PublishEx(e);
                }
            }
        }

        [DebuggerStepThrough]
        public static void DeleteProperties(Workbook currentWorkbook, string propertyName)
        {
            if (currentWorkbook != null)
            {
                try
                {
                    DocumentProperties properties;
                    properties = currentWorkbook.CustomDocumentProperties;
                    // Checking through ReadDocumentProperty first means a name that is not present
                    // is never used as an indexer key.
                    if (ReadDocumentProperty(currentWorkbook, propertyName) != null)
                        properties[propertyName].Delete();
                }
                catch (Exception e)
                {
                    ExceptionPublisher.PublishEx(e);
                }
            }
        }

        /// <summary>
        /// Extension method that walks the properties late-bound through dynamic and returns the
        /// first matching value as a string. It returns null when the workbook is null, no name
        /// matches, or an error is caught.
        /// </summary>
        public static string ReadDocumentProperty(this Workbook currentWorkbook, string propertyName)
        {
            if (currentWorkbook != null)
            {
                try
                {
                    foreach (dynamic property in (IEnumerable)currentWorkbook.CustomDocumentProperties)
                    {
                        if (property.Name == propertyName)
                        {
                            return property.Value.ToString();
                        }
                    }
                }
                catch (Exception e)
                {
                    ExceptionPublisher.PublishEx(e);
                }
            }
            return null;
        }

        [DebuggerStepThrough]
        public static bool GetSkipAllElbeZoEvents(Workbook currentWorkbook)
        {
            // A missing value or one Boolean.Parse rejects gives true; for example "False" gives
            // false, while "no" or an absent property gives true.
            var strValue = ReadDocumentProperty(currentWorkbook, "SkipAllElbeZoEvents");

            if (strValue == null)
            {
                return true;
            }

            try
            {
                return Boolean.Parse(strValue);
            }
            catch
            {
                return true;
            }
        }
    }
}
