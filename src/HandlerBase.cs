/*
 * The base for calculated columns. Each handler names a field, states which controls it belongs
 * to, and computes an NVP from a spread. Properties are kept in the Overrides dictionary through
 * GetProp and SetProp. A read falls back first to a value given to SetDefault, then to the
 * property's [DefaultValue]. A write raises PropertyChanged, and the caption gains an asterisk
 * once anything besides FieldName is overridden.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using MarketDataEngine.Utils;
using AnalyzerInterface;
using OptionsCache;
using OptionsComplex2010;

namespace MarketDataEngine
{
	/// <summary>
	/// These are flags, so categories combine with |. For example, TheoPosControl | RealPosControl
	/// is 0xC.
	/// </summary>
	[Flags]
	public enum CalculatorCategory
	{
		None = 0,
		UnderlyingControl = 0x1,
		SpreadMtxControl = 0x2,
		TheoPosControl = 0x4,
		RealPosControl = 0x8,
		SearchControl = 0x10,
	}



	public struct UnderlyingQueryResult
	{
		public string symbol;
		public string desc;
		public int cat;
	}





	public abstract class HandlerBase : INotifyPropertyChanged
	{
		private string _caption;
		private readonly Dictionary<string, object> _defaults = new Dictionary<string, object>();

		public HandlerBase(string fieldName)
		{
			this.FieldName = fieldName;
			// FieldName is placed in Overrides from the start, and HasOverrides ignores that key.
			Overrides = new Dictionary<string, object> { { "FieldName", fieldName } };
		}
		public string FieldName { get; private set; }
		
		public event PropertyChangedEventHandler PropertyChanged;

		/// <summary>The column's caption, marked with * while a property of it is overridden.</summary>
		public virtual string Caption { get { return HasOverrides() ? _caption + "*" : _caption; } set { _caption = value; } }
		public virtual Color CaptionForeColor { get { return Color.Empty; } }
		public virtual bool UseCaptionForeColor { get { return false; } }
		public bool UseMidPoint { get; set; }
		public bool Active { get; set; }
		/// <summary>The properties set on this column, by name; "FieldName" names the column.</summary>
		public Dictionary<string, object> Overrides { get; private set; }
		/// <summary>
		/// By default a handler belongs to all five categories, and subclasses narrow the set.
		/// </summary>
		public virtual CalculatorCategory Category { get { return CalculatorCategory.UnderlyingControl | CalculatorCategory.SpreadMtxControl | CalculatorCategory.TheoPosControl | CalculatorCategory.RealPosControl | CalculatorCategory.SearchControl; } }
		public abstract NVP Process(ISpreadWithValues s);

		public bool HasOverrides()
		{
			// A new handler reports no overrides, because its only key is FieldName.
			lock (Overrides)
				return Overrides.Keys.Any(k => k != "FieldName");
		}

		/// <summary>The value SetDefault gave the property, else its [DefaultValue].</summary>
		public T GetDefault<T>(string name)
		{
			object value;
			lock (_defaults)
				if (_defaults.TryGetValue(name, out value))
					return (T)value;
			// The property is looked up by name on the runtime type. A missing property, a missing
			// attribute, or an attribute value that is not a T yields default(T).
			var attr = GetType().GetProperty(name)?.GetCustomAttribute<DefaultValueAttribute>();
			return attr != null && attr.Value is T ? (T)attr.Value : default(T);
		}

		public void SetDefault<T>(string name, T value)
		{
			lock (_defaults)
				_defaults[name] = value;
		}

		/// <summary>The property's override, else its default.</summary>
		protected T GetProp<T>([CallerMemberName] string name = null)
		{
			object value;
			// An override wins over any default for the same name.
			lock (Overrides)
				if (Overrides.TryGetValue(name, out value))
					return (T)value;
			return GetDefault<T>(name);
		}

		/// <summary>
		/// When this is called from a property setter, the name is that property's name, which is
		/// the same key GetProp reads back.
		/// </summary>
		protected void SetProp<T>(T value, [CallerMemberName] string name = null)
		{
			lock (Overrides)
				Overrides[name] = value;
			// The event is raised after the lock is released, so listeners run outside it.
			PropertyUpdated(name);
		}

		public void PropertyUpdated(string name)
		{
			PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
		}
	}

}
