using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;

namespace Garrarix.Pdf.Designer.Services;

/// <summary>
/// Holds one error report of the recovery core (see <see cref="CrashGuard"/>).
/// </summary>
/// <remarks>
/// The version is the assembly's informational version; the platform and the operating system
/// answer the first question of a bug report.
/// </remarks>
///
/// <param name="Time">
/// The moment the error was caught, including the local offset.
/// </param>
///
/// <param name="Source">
/// The channel the error came from.
/// </param>
///
/// <param name="Exception">
/// The exception that was caught.
/// </param>
///
/// <param name="Platform">
/// The platform identifier.
/// </param>
public sealed record CrashReport (DateTimeOffset Time, CrashSource Source, Exception Exception, string Platform)
{
   /// <summary>
   /// Gets the version the report starts with.
   /// </summary>
   public static string AppVersion { get; } =
      typeof (CrashReport).Assembly.GetCustomAttribute<AssemblyInformationalVersionAttribute> ()?.InformationalVersion
      ?? typeof (CrashReport).Assembly.GetName ().Version?.ToString ()
      ?? "unknown";

   /// <summary>
   /// Gets the version, platform, operating system and moment as one block.
   /// </summary>
   public string Details
   {
      get
      {
         var builder = new StringBuilder ();

         // AppVersion is computed once per process and falls back from the informational version
         // to the assembly version, then to "unknown".
         builder.Append ("Garrarix PDF Designer ").AppendLine (AppVersion);
         builder.Append ("Platform: ").Append (this.Platform).Append (", ").Append (RuntimeInformation.OSDescription).Append (", ").AppendLine (RuntimeInformation.FrameworkDescription);
         // A fixed pattern with the invariant culture makes the time read the same on every
         // machine. zzz writes the offset as, for example, +02:00.
         builder.Append ("Time: ").AppendLine (this.Time.ToString ("yyyy-MM-dd HH:mm:ss.fff zzz", System.Globalization.CultureInfo.InvariantCulture));

         // Every value other than the two listed, Fatal included, reads as fatal.
         builder.Append ("Source: ").AppendLine (
            this.Source switch
            {
               CrashSource.UserInterface => "UI thread (the app kept running)",
               CrashSource.Background => "background task (the app kept running)",
               _ => "fatal (the app ended)"
            });

         builder.AppendLine ();
         // Exception.ToString includes the inner exceptions and the stack traces.
         builder.AppendLine (this.Exception.ToString ());

         return builder.ToString ();
      }
   }

   /// <summary>
   /// Gets the one-line summary (type and message).
   /// </summary>
   public string Summary => this.Exception.GetType ().Name + ": " + this.Exception.Message;

   /// <summary>
   /// Gets the signature the repeat window compares: type plus the first stack frame.
   /// </summary>
   public string Signature
   {
      get
      {
         // Only the first frame counts, and the message is ignored, so the same type thrown at the
         // same place matches. Trim drops the CR of a CRLF trace. An exception without a stack
         // trace gives just "System.InvalidOperationException|".
         var top = (this.Exception.StackTrace ?? string.Empty)
            .Split ('\n', 2)[0]
            .Trim ();

         return this.Exception.GetType ().FullName + "|" + top;
      }
   }
}

/// <summary>
/// Names where an error came from; it decides how much of the application kept running afterwards.
/// </summary>
public enum CrashSource
{
   /// <summary>
   /// An exception in a UI callback; the application continues.
   /// </summary>
   UserInterface,

   /// <summary>
   /// A fault of background work; the application continues.
   /// </summary>
   Background,

   /// <summary>
   /// A crash of the host itself; the application ends right after the report.
   /// </summary>
   Fatal
}
