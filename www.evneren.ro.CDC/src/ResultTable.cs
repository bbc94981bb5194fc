/*
 * Stores one untyped value with a separate Type, using plain unchecked properties.
 */
using System;

namespace www.evneren.ro.CDC {

	public class ResultTable
	{
		object cellValue;
		Type cellType;


		public object Value
		{
			get => cellValue;
			set => cellValue = value;
		}


		/// <summary>
		/// Nothing keeps this in step with Value.
		/// </summary>
		public Type columnType
		{
			get => cellType;
			set => cellType = value;
		}
	}

}
