namespace norveRio {
	using System;
	using System.Collections.Generic;

	public static class wCommonExtension {
		public static string arrayConcatenate<T>(this IEnumerable<T> items, string separator, Func<T, string> toString = null) {
			return wCommon.arrayConcatenate(items, separator, toString);
		}

		public static string byteSizeToString(this long size) {
			return wCommon.byteSizeToString(size);
		}

		public static string dateTimeToString(this DateTime dateTime, bool withMillisecond) {
			return wCommon.dateTimeToString(dateTime, withMillisecond);
		}

		public static string dateTimeToDateString(this DateTime dateTime) {
			return wCommon.dateTimeToDateString(dateTime);
		}

		public static R let<T, R>(this T value, Func<T, R> func) {
			return func(value);
		}
	}
}
