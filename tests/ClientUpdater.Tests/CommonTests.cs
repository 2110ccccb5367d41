/*
 * Check the shared exception and value helpers through their outputs: the report text, rethrowing
 * with the first stack trace kept, copying exception data, and default values.
 */
using System;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;
using SyteVia.Common;
using Xunit;

namespace SyteVia.ClientUpdater.Tests {
  /// <summary>
  /// The internal helpers' rules.
  /// </summary>
  public class CommonTests {
    [Fact]
    public void ExceptionStringHoldsTypeMessageDataAndInnerException() {
      Exception exception = new InvalidOperationException("outer", new ArgumentException("inner"));
      exception.Data["key"] = "value";
      // An empty value is expected to be reported as "- Key Only -" instead of blank.
      exception.Data["empty"] = string.Empty;
      string report = ExceptionUtility.GetExceptionString(exception);
      Assert.Contains("Exception Type:        InvalidOperationException", report);
      Assert.Contains("Exception Message:     outer", report);
      Assert.Contains("key: value", report);
      Assert.Contains("empty: - Key Only -", report);
      // Singleline lets "." cross line breaks, so the inner block may span lines, but its parts
      // must appear in this order.
      Assert.Matches(new Regex("Begin Inner Exception.*Type: +ArgumentException.*Message: +inner.*End Inner Exception", RegexOptions.Singleline), report);
    }

    [Fact]
    public void PreserveStackTraceAndThrowKeepsTheOriginalFrame() {
      Exception caught = Record.Exception(delegate { FailHere(); });
      Exception rethrown = Record.Exception(delegate { ExceptionUtility.PreserveStackTraceAndThrow(caught); });
      // The rethrow must raise the same instance, not a wrapper.
      Assert.Same(caught, rethrown);
      Assert.Contains("FailHere", rethrown.StackTrace);
    }

    [Fact]
    public void CopyExceptionDataCopiesAndReplacesKeys() {
      Exception source = new Exception();
      source.Data["added"] = 1;
      source.Data["replaced"] = 2;
      Exception target = new Exception();
      // This key must be overwritten by the source value (2), not kept (0).
      target.Data["replaced"] = 0;
      ExceptionUtility.CopyExceptionData(source, target);
      Assert.Equal(1, target.Data["added"]);
      Assert.Equal(2, target.Data["replaced"]);
    }

    [Fact]
    public void SafeValueGivesTheDefaultForNullAndEmptyValues() {
      // Null, DBNull and empty string are all treated as missing values.
      foreach (object value in new object[] { null, DBNull.Value, string.Empty }) {
        Assert.Equal("default", SafeValue.String(value, "default"));
        Assert.Null(SafeValue.NullableString(value));
      }
      // A non-empty value is converted to text instead of replaced.
      Assert.Equal("5", SafeValue.String(5, "default"));
    }

    /// <summary>
    /// Without inlining, FailHere stays a separate stack frame, so its name can appear in the
    /// trace.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private static void FailHere() {
      throw new InvalidOperationException();
    }
  }
}
