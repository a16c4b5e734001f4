/*
 * Holds one cell value in several forms at once (text, int, short, long, sbyte, double and
 * DateTime), so a consumer can read whichever form a field's type needs. Each constructor takes
 * one source type and derives every other form from it. The implicit operators let a raw string,
 * number or bool be used wherever a QvxDataValue is expected.
 */
using System;

namespace IxroRa.Qvx.QvxLibrary
{
	/// <summary>
	/// represents the value representations of each QvxDataCell
	/// </summary>
	public class QvxDataValue
	{
		internal DateTime DateTime { get; set; }
		internal double Double { get; set; }
		internal int Integer { get; set; }
		internal short Short { get; set; }
		internal long Long { get; set; }
		internal sbyte SByte { get; set; }
		internal string Text { get; set; }

		/// <summary>
		/// Each numeric form is parsed separately using the current culture. A form that fails to
		/// parse gets its type's MinValue, or NaN for Double, as a marker. For "300", Integer,
		/// Short, Long and Double all become 300, while SByte is out of range and becomes
		/// sbyte.MinValue. DateTime keeps its default unless the text parses as a date.
		/// </summary>
		internal QvxDataValue(string text)
		{
			Text = text;

			int intVal;
			if (int.TryParse(text, out intVal))
				Integer = intVal;
			else
				Integer = int.MinValue;

			double doubleVal;
			if (double.TryParse(text, out doubleVal))
				Double = doubleVal;
			else
				Double = double.NaN;

			short shortVal;
			if (short.TryParse(text, out shortVal))
				Short = shortVal;
			else
				Short = short.MinValue;

			sbyte sbyteVal;
			SByte = sbyte.TryParse(text, out sbyteVal) ? sbyteVal : sbyte.MinValue;

			long longVal;
			if (long.TryParse(text, out longVal))
				Long = longVal;
			else
				Long = long.MinValue;

			DateTime dateTimeVal;
			if (DateTime.TryParse(text, out dateTimeVal))
				DateTime = dateTimeVal;
		}

		internal QvxDataValue(Int32 value)
		{
			Text = value.ToString();
			Integer = value;
			Double = value;
			// DateTime.MinValue.Ticks is 0, so negative values leave DateTime at its default, and
			// non-negative values are taken as tick counts, not days.
			if ((value >= DateTime.MinValue.Ticks) && (value <= DateTime.MaxValue.Ticks))
			{
				DateTime = new DateTime(value);
			}
			// Narrowing casts in an unchecked context keep only the low bits: 300 gives Short 300
			// but SByte 44.
			Short = (Int16)value;
			Long = value;
			SByte = (sbyte)value;
		}

		internal QvxDataValue(Int16 value)
		{
			Text = value.ToString();
			Integer = value;
			Double = value;
			if ((value >= DateTime.MinValue.Ticks) && (value <= DateTime.MaxValue.Ticks))
			{
				DateTime = new DateTime(value);
			}
			Short = value;
			Long = value;
			SByte = (sbyte)value;
		}

		internal QvxDataValue(Int64 value)
		{
			Text = value.ToString();
			Integer = (int)value;
			Double = value;
			if ((value >= DateTime.MinValue.Ticks) && (value <= DateTime.MaxValue.Ticks))
			{
				DateTime = new DateTime(value);
			}
			Short = (Int16)value;
			Long = value;
			SByte = (sbyte)value;
		}

		internal QvxDataValue(SByte value)
		{
			Text = value.ToString();
			Integer = value;
			Double = value;
			if ((value >= DateTime.MinValue.Ticks) && (value <= DateTime.MaxValue.Ticks))
			{
				DateTime = new DateTime(value);
			}
			Short = value;
			Long = value;
			SByte = value;
		}

		internal QvxDataValue(double value)
		{
			Text = value.ToString("g");
			// Math.Round rounds halves to even, so 2.5 gives 2 and 3.5 gives 4 in every integer
			// form.
			Integer = (int)Math.Round(value);
			Long = (long)Math.Round(value);
			SByte = (sbyte)Math.Round(value);
			Short = (Int16)Math.Round(value);
			Double = value;
			// Here the number is read as an OLE Automation date, so 1.5 is noon of the day after
			// that format's zero day. Negative or too-large values fall back to DateTime.MinValue.
			if ((value >= 0) && (value < DateTime.MaxValue.ToOADate()))
			{
				DateTime = DateTime.FromOADate(value);
			}
			else
			{
				DateTime = DateTime.MinValue;
			}
		}

		// implicit cast operators to make calling these constructors convenient
		public static implicit operator QvxDataValue(string value) { return new QvxDataValue(value); }
		public static implicit operator QvxDataValue(Int32 value) { return new QvxDataValue(value); }
		public static implicit operator QvxDataValue(Int64 value) { return new QvxDataValue(value); }
		public static implicit operator QvxDataValue(Int16 value) { return new QvxDataValue(value); }
		public static implicit operator QvxDataValue(SByte value) { return new QvxDataValue(value); }
		public static implicit operator QvxDataValue(double value) { return new QvxDataValue(value); }
		/// <summary>
		/// A bool goes through the Int32 constructor, so true yields Integer 1 and Text "1", and
		/// false yields 0.
		/// </summary>
		public static implicit operator QvxDataValue(bool value) { return new QvxDataValue(value ? 1 : 0); }
	}
}
