using System;
using System.Reflection;
using System.Text;

namespace SyteVia.Common {
  /// <summary>
  /// A class to process exceptions and snapshots for errors.
  /// </summary>
  internal static class ExceptionUtility {
    /// <summary>
    /// Gets the exception string value.
    /// </summary>
    /// <param name="ex">The ex.</param>
    /// <returns></returns>
    public static string GetExceptionString(Exception ex) {
      // Top level starts at depth 0, with no indentation.
      return GetExceptionString(ex, 0);
    }

    /// <summary>
    /// Gets the exception string value.
    /// </summary>
    /// <param name="ex">The ex.</param>
    /// <param name="depth">The depth of the inner exception that this should process.</param>
    /// <returns></returns>
    private static string GetExceptionString(Exception ex, int depth) {
      if (ex == null) {
        return string.Empty;
      }

      StringBuilder sb = new StringBuilder();

      try {
        sb.AppendLine();
        // Every line is prefixed by one tab per nesting level, so an inner exception at depth 2 is
        // indented two tabs.
        sb.AppendLine(string.Format("{0}Exception Type:        {1}", new string('\t', depth), ex.GetType().Name));
        sb.AppendLine(string.Format("{0}Exception Message:     {1}", new string('\t', depth), ex.Message));

        sb.AppendLine(string.Format("{0}Exception Source:      {1}", new string('\t', depth), ex.Source));
        sb.AppendLine(string.Format("{0}Exception Stack Trace: {1}", new string('\t', depth), ex.StackTrace));
        sb.AppendLine(string.Format("{0}Exception Target Site: {1}", new string('\t', depth), ex.TargetSite));


        if (ex.Data != null && ex.Data.Count > 0) {
          foreach (string key in ex.Data.Keys) {
            // A failure while reading one entry skips only that entry.
            try {
              // SafeValue.String gives empty for null, DBNull or an empty conversion, so those
              // entries print as "Key Only".
              string value = SafeValue.String(ex.Data[key]);
              if (!string.IsNullOrEmpty(value)) {
                sb.AppendLine(string.Format("{0}{1}: {2}", new string('\t', depth), key, value));
              } else {
                sb.AppendLine(string.Format("{0}{1}: - Key Only -", new string('\t', depth), key));
              }
            } catch {
              //ignore error values.
            }
          }
        }

        if (ex.InnerException != null) {
          sb.AppendLine(string.Format("{0}-------------------------------------------------------------------------------------------", new string('\t', depth + 1)));
          sb.AppendLine(string.Format("{0}---------------------------------- Begin Inner Exception ----------------------------------", new string('\t', depth + 1)));
          // Recursion adds one tab per level; the banner lines use the inner exception's depth.
          sb.Append(GetExceptionString(ex.InnerException, depth + 1));
          sb.AppendLine(string.Format("{0}---------------------------------- End Inner Exception ------------------------------------", new string('\t', depth + 1)));
          sb.AppendLine(string.Format("{0}-------------------------------------------------------------------------------------------", new string('\t', depth + 1)));
       }
      } catch {
        //ignore error values.
      }
      // If formatting fails partway, whatever text was built so far is still returned.
      return sb.ToString();
    }

    /// <summary>
    /// Preserves the stack trace.
    /// </summary>
    /// <param name="exception">The exception.</param>
    public static void PreserveStackTrace(Exception exception) {
      if (exception == null) {
        return;
      }
      // Calls the non-public framework method so that rethrowing the same object keeps the
      // recorded stack trace instead of replacing it.
      MethodInfo mi = typeof(Exception).GetMethod("InternalPreserveStackTrace", BindingFlags.Instance | BindingFlags.NonPublic);
      mi.Invoke(exception, null);
    }

    /// <summary>
    /// Preserves the stack trace and throws the exception.
    /// </summary>
    /// <param name="exception">The exception.</param>
    public static void PreserveStackTraceAndThrow(Exception exception) {
      if (exception == null) {
        return;
      }
      PreserveStackTrace(exception);
      // Plain "throw exception" would reset the trace, hence the call above. A null argument
      // returns without throwing, so callers cannot rely on this always throwing.
      throw exception;
    }

    /// <summary>
    /// Copies the exception data.
    /// </summary>
    /// <param name="sourceException">The source exception.</param>
    /// <param name="targetException">The target exception.</param>
    public static void CopyExceptionData(Exception sourceException, Exception targetException) {
      if (sourceException == null) {
        return;
      }
      if (targetException == null) {
        return;
      }
      if (sourceException.Data.Count == 0) {
        return;
      }
      foreach (string key in sourceException.Data.Keys) {
        // Keys already present on the target are overwritten with the source values.
        SetExceptionData(targetException, key, sourceException.Data[key]);
      }
    }

    /// <summary>
    /// Sets the exception data key/value.
    /// </summary>
    /// <param name="ex">The ex.</param>
    /// <param name="dataKey">The data key.</param>
    /// <param name="dataValue">The data value.</param>
    public static void SetExceptionData(Exception ex, object dataKey, object dataValue) {
      if (ex == null) {
        return;
      }

      //check first in case we've already set this value.
      try {
        // Removing first makes a repeated key replace the old value; IDictionary.Add would throw
        // on a duplicate.
        if (ex.Data.Contains(dataKey)) {
          ex.Data.Remove(dataKey);
        }
      } catch {
        //ignore these errors, something went critically wrong.
      }
      try {
        // Errors here are swallowed, so a value the Data dictionary rejects is silently dropped.
        ex.Data.Add(dataKey, dataValue);
      } catch {
        //ignore these errors, something went critically wrong.
      }
    }
  }
}
