/*
 * Reads a Datasheet element of the configuration together with its Field children, whose
 * attributes give each field's position, edit kind, colours and value expression. Field properties
 * read their attribute on every access. Fields are also checked against data-server records:
 * whether an obligatory field is empty, whether the Invisible condition holds after substitution
 * through a folder, and which other fields refer to a field through a #(FIELD) token.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Runtime.InteropServices;
using System.Xml;
using Autodesk.Productstream.Compass.Webserver.ComInterop;
using Autodesk.Productstream.Compass.Webserver.UI;

namespace Autodesk.Productstream.Compass.Webserver.Configuration.WebViews
{
    /// <summary>
    /// The Edit attribute must spell one of these names exactly, because EditProperty parses it
    /// with Enum.Parse.
    /// </summary>
    public enum EditProperties
    {
        edpEditable,
        edpCheckbox,
        edpImage,
        edpPicture,
        edpEditDropdown,
        edpDropdown,
        edpReadOnly
    }

    public enum DatasheetFieldType
    {
        dftDatabaseField,
        dftCompassVariable,
        dftCompassFunction,
        dftCompassQuery,
        dftTable
    }

    public enum FieldFormat
    {
        dateField,
        doubleFloat,
        variousUppers,
        anyCase,
        onlyUppers,
        integerFloat,
        bothCases
    }

    /// <summary>
    /// The configuration of a datasheet: one record shown as a form of positioned fields.
    /// </summary>
    public class DatasheetView : View
    {
        /// <summary>
        /// Filled once in the constructor, in document order; only direct Field children are taken.
        /// </summary>
        private readonly List<Field> fields = new List<Field>();

        public DatasheetView(XmlElement node)
            : base(node)
        {
            foreach (XmlNode child in node.ChildNodes)
                if (child.Name == "Field")
                    fields.Add(new Field((XmlElement)child));
        }

        public IList<Field> Fields
        {
            get { return fields; }
        }

        public bool IsReadOnly
        {
            get { return GetBool("ReadOnly"); }
        }

        public Color BackColor
        {
            get { return ReadColor(GetAttribute("BackColor")); }
        }

        public bool UpdateFieldsOnChanges
        {
            get { return GetBool("UpdateFieldsOnChanges"); }
        }

        private static Color ReadColor(string value)
        {
            // Missing or empty gives Color.Empty; any other value is read as an HTML colour, such
            // as #RRGGBB or a colour name, and text that is not a colour throws.
            return String.IsNullOrEmpty(value) ? Color.Empty : ColorTranslator.FromHtml(value);
        }

        /// <summary>
        /// A field of the datasheet.
        /// </summary>
        public class Field : WebConfigurationComponent
        {
            public Field(XmlElement node)
                : base(node)
            {
            }

            public string Name { get { return GetAttribute("Name"); } }

            /// <summary>The database field, or the expression that gives the value.</summary>
            public string FieldValue { get { return GetAttribute("Value"); } }

            /// <summary>
            /// Returned as a plain integer; it is not converted to DatasheetFieldType.
            /// </summary>
            public int FieldType { get { return GetInt("Type"); } }

            public EditProperties EditProperty
            {
                // A missing Edit attribute passes null to Enum.Parse, which throws, and the name
                // is matched with case.
                get { return (EditProperties)Enum.Parse(typeof(EditProperties), GetAttribute("Edit")); }
            }

            /// <summary>The edit format, or the list definition of a drop-down.</summary>
            public string EditFormat { get { return GetAttribute("Format") ?? String.Empty; } }

            public int XPosition { get { return GetInt("X"); } }

            public int YPosition { get { return GetInt("Y"); } }

            public int Width { get { return GetInt("Width"); } }

            public int Height { get { return GetInt("Height"); } }

            public int BorderStyle { get { return GetInt("Border"); } }

            public Color BackColor { get { return ReadColor(GetAttribute("BackColor")); } }

            public Color TextColor { get { return ReadColor(GetAttribute("TextColor")); } }

            public bool IsObligatory { get { return GetBool("Obligatory"); } }

            public bool IsValueEmpty(string value)
            {
                // Text made only of white space counts as empty, so "  " does not fill an
                // obligatory field.
                return value == null || value.Trim().Length == 0;
            }

            /// <summary>
            /// An obligatory field whose value in the record is empty.
            /// </summary>
            public bool IsObligatoryViolation(IWebRecord record)
            {
                // An optional field or a missing record never counts as a violation.
                if (!IsObligatory || record == null)
                    return false;
                object value = null;
                try
                {
                    // FieldValue is used as the field name, and any COMException, such as the one
                    // for a field with no value, leaves value null.
                    value = record.GetValue(FieldValue);
                }
                catch (COMException)
                {
                    // a field with no value
                }
                // Convert.ToString turns null into an empty string, so a field that could not be
                // read counts as empty.
                return IsValueEmpty(Convert.ToString(value));
            }

            public void ObligatoryViolation(IWebFolder folder, IWebViewBase view, string lastValue)
            {
                // Only writes a warning to the diagnostics trace with the field's expression and
                // the last value.
                System.Diagnostics.Trace.TraceWarning(
                    "Obligatory field " + FieldValue + " has no value (last value '" + lastValue + "')");
            }

            public bool IsInvisible(IWebRecord record)
            {
                // A record supplies its folder, positioned on that record; without a record, the
                // condition is read as written.
                return IsInvisible(null, record == null ? null : record.Folder);
            }

            /// <summary>
            /// The configured invisible condition, substituted through the folder, read as a bool.
            /// </summary>
            public bool IsInvisible(IWebViewBase view, IWebFolder folder)
            {
                string condition = GetAttribute("Invisible");
                if (String.IsNullOrEmpty(condition))
                    return false;
                // Without a folder, the #(NAME) tokens stay in the condition unreplaced.
                if (folder != null)
                    condition = folder.Substitute(condition);
                return Utils.validateBoolValue(condition, false);
            }

            /// <summary>
            /// The other fields of the view whose value expression names this field as #(FIELD).
            /// </summary>
            public Field[] getDependentFields(DatasheetView view)
            {
                List<Field> dependents = new List<Field>();
                // For example, a field whose FieldValue is PRICE looks for #(PRICE), ignoring
                // case, so another field with the value "#(price)*2" is returned.
                string token = "#(" + FieldValue + ")";
                // The field itself is skipped by reference, and fields with no value expression
                // are ignored.
                foreach (Field field in view.Fields)
                    if (field != this && field.FieldValue != null &&
                        field.FieldValue.IndexOf(token, StringComparison.OrdinalIgnoreCase) >= 0)
                        dependents.Add(field);
                return dependents.ToArray();
            }
        }
    }
}
