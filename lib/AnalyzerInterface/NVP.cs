/*
 * Holds one displayed cell: a value, an optional text or format for showing it, and a foreground
 * colour. A new NVP starts dirty, and each setter marks Dirty only when something actually
 * changed. Nothing here clears the flag; only an outside setter does. Assign copies another cell
 * in the same change-aware way, and StringValue prefers set text over the formatted value.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;

namespace AnalyzerInterface
{
    /// <summary>A column's value: the field, its value, the text shown and its colour. Dirty when any of them changed.</summary>
    public class NVP : IComparable
    {
        private object _value;
        private string _stringValue;
        private string _format;
        private Color _foreColor;
        private bool _useForeColor;

        public NVP(string field, object value)
        {
            Field = field;
            _value = value;
            Dirty = true;
        }

        public NVP(string field, object value, string format) : this(field, value)
        {
            _format = format;
        }

        /// <summary>A value shown as the given text.</summary>
        public NVP(string field, string stringValue, object value) : this(field, value)
        {
            _stringValue = stringValue;
        }

        public string Field { get; }
        public bool Dirty { get; set; }

        public object Value
        {
            get { return _value; }
            set { if (!Equals(_value, value)) { _value = value; Dirty = true; } }
        }

        /// <summary>The text shown: as set, else the value in the format given.</summary>
        public string StringValue
        {
            get { return _stringValue ?? FormatValue(_format); }
            set { if (_stringValue != value) { _stringValue = value; Dirty = true; } }
        }

        public Color ForeColor
        {
            get { return _foreColor; }
            set
            {
                // Setting a colour for the first time marks Dirty even when it is the same colour,
                // because no colour was in use before.
                if (_foreColor != value || !_useForeColor) Dirty = true;
                _foreColor = value;
                _useForeColor = true;
            }
        }

        public bool UseForeColor
        {
            get { return _useForeColor; }
            set { if (_useForeColor != value) { _useForeColor = value; Dirty = true; } }
        }

        /// <summary>The value in a plain format ("#,0.00", "P2") or a composite one ("{0:0.00} %").</summary>
        public string FormatValue(string format)
        {
            if (_value == null)
                return "";
            // Without a format, the value goes through the plain culture conversion.
            if (string.IsNullOrEmpty(format))
                return Convert.ToString(_value, CultureInfo.CurrentCulture);
            // A format containing "{0" is composite, so "{0:0.00} %" on 12.345 gives "12.35 %" in
            // a culture with a decimal point. Any other format goes to IFormattable, and a value
            // that isn't IFormattable ignores the format.
            if (format.Contains("{0"))
                return string.Format(CultureInfo.CurrentCulture, format, _value);
            var f = _value as IFormattable;
            return f != null ? f.ToString(format, CultureInfo.CurrentCulture) : _value.ToString();
        }

        /// <summary>Takes the other's value, text and colour; Dirty when one of them changed.</summary>
        public void Assign(NVP other)
        {
            // The value goes first, through its own setter, so a changed value marks Dirty by
            // itself.
            Value = other._value;
            if (_format != other._format || _stringValue != other._stringValue)
            {
                // Compares the shown text before and after, so a new format that renders the same
                // text doesn't mark Dirty.
                var before = StringValue;
                _format = other._format;
                _stringValue = other._stringValue;
                if (before != StringValue) Dirty = true;
            }
            if (other._useForeColor)
                ForeColor = other._foreColor;
            else
                UseForeColor = false;
        }

        /// <summary>
        /// Shallow copy: a value of reference type is shared, not copied.
        /// </summary>
        public NVP Clone() => (NVP)MemberwiseClone();

        public int CompareTo(object obj)
        {
            var other = obj as NVP;
            // With Comparer<object>.Default, null sorts first and otherwise the value's
            // IComparable decides. An argument that isn't an NVP compares as null, and values of
            // unlike types, such as a double against a string, make double.CompareTo throw
            // ArgumentException.
            return Comparer<object>.Default.Compare(_value, other == null ? null : other._value);
        }

        public override string ToString() => StringValue;
    }
}
