using System;

namespace SyteVia.Common {
  /// <summary>
  /// A utility class to safely return values from a database call.
  /// </summary>
  internal class SafeValue {

    /// <summary>
    /// The default string to use if conversions fail.
    /// </summary>
    public static readonly string DefaultString = string.Empty;

    /// <summary>
    /// Determines whether the value passed in is a DB null value or not.
    /// </summary>
    /// <param name="value">The value supplied.</param>
    /// <returns></returns>
    public static bool IsNull(object value) {
      //Check for system null value.
      if (object.ReferenceEquals(value, null)) {
        return true;
      }
      //Check for DB null value.
      if (object.ReferenceEquals(value, DBNull.Value)) {
        return true;
      }
      return false;
    }

    /// <summary>
    /// Determines whether the specified value1 is equal to value2.
    /// </summary>
    /// <param name="value1">The value1.</param>
    /// <param name="value2">The value2.</param>
    /// <returns></returns>
    public static bool ReferenceEquals(object value1, object value2) {
      // Must be qualified with object because this class declares its own ReferenceEquals. An
      // unqualified call would call itself forever; IsNull qualifies its calls for the same
      // reason.
      return object.ReferenceEquals(value1, value2);
    }

    #region String Value Sets

    /// <summary>
    /// Returns the string value of the supplied object, otherwise returns the default string.
    /// </summary>
    /// <param name="value">The value.</param>
    /// <returns></returns>
    public static string String(object value) {
      // DefaultString is empty, so this overload never returns null.
      return String(value, DefaultString);
    }

    /// <summary>
    /// Returns the string value of the supplied object, otherwise returns the default value.
    /// </summary>
    /// <param name="value">The value.</param>
    /// <param name="defaultValue"></param>
    /// <returns></returns>
    public static string String(object value, string defaultValue) {
      // A null default is replaced by empty, so String never returns null. For example,
      // String(null, null) gives "", String(5, "x") gives "5" and String("", "x") gives "x".
      return NullableString(value) ?? (defaultValue ?? string.Empty);
    }

    /// <summary>
    /// Returns the string value of the supplied object, otherwise returns null.
    /// </summary>
    /// <param name="value">The value.</param>
    /// <returns></returns>
    public static string NullableString(object value) {
      return NullableString(value, null);
    }

    /// <summary>
    /// Returns the string value of the supplied object, otherwise returns the default value.
    /// </summary>
    /// <param name="value">The value.</param>
    /// <param name="defaultValue"></param>
    /// <returns></returns>
    public static string NullableString(object value, string defaultValue) {

      // null and DBNull both return the default without attempting conversion.
      if (IsNull(value)) { return defaultValue; }

      try {
        // Convert.ToString formats with the current culture, so 3.5 may come out as "3,5".
        string convertedValue = Convert.ToString(value);
        // An empty conversion result is treated the same as a missing value.
        if (string.IsNullOrEmpty(convertedValue)) {
          convertedValue = defaultValue;
        }
        return convertedValue;

      } catch (Exception) {
      }
      // Reached only when conversion throws; the exception is discarded in favour of the default.
      return defaultValue;
    }
    #endregion
  }
}
