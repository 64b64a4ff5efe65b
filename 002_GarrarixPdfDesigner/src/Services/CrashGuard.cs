using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.Reflection;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Threading;

namespace Garrarix.Pdf.Designer.Services;

/// <summary>
/// Keeps the application open when part of it breaks.
///
/// Three paths lead here:
/// <list type="bullet">
/// <item><see cref="Dispatcher.UnhandledException"/>: an exception in a UI callback.</item>
/// <item><see cref="AppDomain.UnhandledException"/>: an exception in any thread.</item>
/// <item><see cref="TaskScheduler.UnobservedTaskException"/>: a fault nobody awaited.</item>
/// </list>
///
/// For <see cref="CrashSource.UserInterface"/> and a background fault the application
/// continues; only a report is kept. A fatal fault is written together with the recovery document.
/// </summary>
public sealed class CrashGuard
{
   /// <summary>
   /// The window in which the same error is not written down twice.
   /// </summary>
   ///
   /// <remarks>
   /// A fault inside <c>Render</c> recurs on every paint until the pipeline is repaired, and a
   /// background loop may fail just as often; without this rule one cause fills the disk.
   /// </remarks>
   public static readonly TimeSpan RepeatWindow = TimeSpan.FromSeconds(10);

   private readonly ICrashLog log;

   private readonly string platform;

   private readonly TimeProvider time;

   private readonly object gate = new();

   private string? lastSignature;

   private DateTimeOffset lastTime;

   private string? lastLocation;

   private Dispatcher? dispatcher;

   //
   // True while a User-Interface fault is being turned into a report. A second fault raised
   // meanwhile is written down, but it must not start another repaint round.
   //
   private bool handling;

   private static bool warnedCannotRepaint;

   /// <summary>
   /// Initializes a new instance of the <see cref="CrashGuard"/> class.
   /// </summary>
   ///
   /// <param name="log">
   /// The writer behind this guard.
   /// </param>
   ///
   /// <param name="platform">
   /// The platform identifier the report names.
   /// </param>
   ///
   /// <param name="time">
   /// The clock used for the report and the repeat window.
   /// </param>
   public CrashGuard (ICrashLog log, string platform, TimeProvider? time = null)
   {
      ArgumentNullException.ThrowIfNull (log);
      ArgumentNullException.ThrowIfNull (platform);

      this.log = log;
      this.platform = platform;
      this.time = time ?? TimeProvider.System;
   }

   /// <summary>
   /// Occurs after a user interface fault was written down, on the UI thread.
   /// </summary>
   ///
   /// <remarks>
   /// A subscriber does not write the report again; it does the visible part, such as showing the
   /// message.
   /// </remarks>
   public event EventHandler<CrashEventArgs>? Recovered;

   /// <summary>
   /// Gets or sets the source of the recovery document.
   /// </summary>
   ///
   /// <remarks>
   /// Called only for a <see cref="CrashSource.Fatal"/> fault. Returning <c>null</c> means there is
   /// nothing to write.
   /// </remarks>
   public Func<CrashSnapshot?>? Snapshot { get; set; }

   /// <summary>
   /// Gets or sets the surfaces to repaint after a recovered fault.
   /// </summary>
   public Func<IEnumerable<TopLevel>>? Surfaces { get; set; }

   /// <summary>
   /// Gets the number of faults seen since the guard was installed.
   /// </summary>
   public int CaughtCount { get; private set; }

   /// <summary>
   /// Subscribes to the three unhandled error channels.
   /// </summary>
   ///
   /// <param name="uiDispatcher">
   /// The dispatcher of the application; defaults to the UI thread dispatcher.
   /// </param>
   public void Install (Dispatcher? uiDispatcher = null)
   {
      // Removing the handlers first means a second Install does not subscribe them twice. Removing
      // a handler that was never added has no effect.
      this.Uninstall ();

      // The dispatcher is stored so that Uninstall detaches from the same one and ScheduleRepaint
      // posts to it. After Uninstall it is null, and no repaint is scheduled.
      this.dispatcher = uiDispatcher ?? Dispatcher.UIThread;

      this.dispatcher.UnhandledException += this.OnDispatcherUnhandledException;
      AppDomain.CurrentDomain.UnhandledException += this.OnDomainUnhandledException;
      TaskScheduler.UnobservedTaskException += this.OnUnobservedTaskException;
   }

   /// <summary>
   /// Removes all subscriptions of <see cref="Install"/>.
   /// </summary>
   public void Uninstall ()
   {
      if (this.dispatcher is not null)
      {
         this.dispatcher.UnhandledException -= this.OnDispatcherUnhandledException;
         this.dispatcher = null;
      }

      AppDomain.CurrentDomain.UnhandledException -= this.OnDomainUnhandledException;
      TaskScheduler.UnobservedTaskException -= this.OnUnobservedTaskException;
   }

   /// <summary>
   /// Reports an exception caught in a UI callback and lets the application continue.
   /// </summary>
   ///
   /// <param name="exception">
   /// The exception caught.
   /// </param>
   ///
   /// <returns>
   /// true when the exception was reported and can be set handled; false when it arrived while
   /// another UI fault was being handled, in which case the caller leaves the default handling in
   /// place.
   /// </returns>
   public bool HandleUserInterfaceError (Exception exception)
   {
      ArgumentNullException.ThrowIfNull (exception);

      //
      // A fault raised while a report is being handled enters here again; it is written down but
      // starts no further repair.
      //
      if (this.handling)
      {
         // The nested report still goes through Write, so it counts in CaughtCount and the repeat
         // window applies to it. Returning false leaves Handled unset.
         this.Write (new CrashReport (this.time.GetLocalNow (), CrashSource.UserInterface, exception, this.platform));

         return false;
      }

      // This is set before Write and before the Recovered event. A fault raised by either one and
      // delivered back through the dispatcher then takes the nested branch above.
      this.handling = true;

      try
      {
         var report = new CrashReport (this.time.GetLocalNow (), CrashSource.UserInterface, exception, this.platform);

         var (location, repeat) = this.Write (report);

         //
         // A failing subscriber cannot be allowed to lose the error message either.
         //
         try
         {
            // The event runs synchronously inside the handling flag. Any fault a subscriber raises
            // that reaches the dispatcher counts as nested.
            this.Recovered?.Invoke (this, new CrashEventArgs (report, location, repeat));
         }
         catch (Exception error)
         {
            this.Write (new CrashReport (this.time.GetLocalNow (), CrashSource.UserInterface, error, this.platform));
         }

         // Only the first occurrence within RepeatWindow schedules a repaint. A Render fault that
         // recurs on every paint would otherwise post a fresh repaint for each report.
         if (!repeat)
         {
            this.ScheduleRepaint ();
         }

         return true;
      }
      finally
      {
         // The flag is reset even when Write or ScheduleRepaint throws. Otherwise every later
         // fault would be treated as nested and left unhandled.
         this.handling = false;
      }
   }

   /// <summary>
   /// Stores a fault of a background thread without changing the application.
   /// </summary>
   ///
   /// <param name="exception">
   /// The exception caught.
   /// </param>
   public void HandleBackgroundError (Exception exception)
   {
      ArgumentNullException.ThrowIfNull (exception);

      this.Write (new CrashReport (this.time.GetLocalNow (), CrashSource.Background, exception, this.platform));
   }

   /// <summary>
   /// Stores a fatal fault together with the recovery document.
   /// </summary>
   ///
   /// <param name="exception">
   /// The exception caught.
   /// </param>
   public void HandleFatalError (Exception exception)
   {
      ArgumentNullException.ThrowIfNull (exception);

      // This stays null when Snapshot is unset, returns null or throws. Write then stores the
      // report alone.
      CrashSnapshot? snapshot = null;

      try
      {
         snapshot = this.Snapshot?.Invoke ();
      }
      catch (Exception)
      {
         //
         // The report without the document is still the information that the application ended.
         //
      }

      // A non-null snapshot bypasses the repeat check in Write, so every fatal fault that has a
      // document reaches the log.
      this.Write (new CrashReport (this.time.GetLocalNow (), CrashSource.Fatal, exception, this.platform), snapshot);
   }

   private void ScheduleRepaint ()
   {
      // Both values are copied into locals. The posted callback then uses them as they were when
      // the fault was handled, even if Uninstall clears the dispatcher first.
      var get = this.Surfaces;
      var ui = this.dispatcher;

      if (get is null || ui is null)
      {
         return;
      }

      //
      // After the fault call stack is gone; on the UI thread, i.e. outside the Render frame that
      // was interrupted by the exception.
      //
      ui.Post (
         () =>
         {
            foreach (var surface in get ())
            {
               Repaint (surface);
            }
         },
         DispatcherPriority.Background);
   }

   /// <summary>
   /// This is looked up once, when the type initializes. It is null when the renderer has no
   /// Paint(Rect), and Repaint then only invalidates.
   /// </summary>
   private static readonly MethodInfo? PaintMethod = FindPaintMethod ();

   /// <summary>
   /// Invalidates a surface and paints it once synchronously.
   /// </summary>
   ///
   /// <param name="surface">
   /// The surface to repair.
   /// </param>
   ///
   /// <remarks>
   /// A repaint that fails, including a <c>TargetInvocationException</c> from the paint call, is
   /// swallowed; the surface draws again on its next resize.
   /// </remarks>
   public static void Repaint (TopLevel surface)
   {
      ArgumentNullException.ThrowIfNull (surface);

      try
      {
         // Invalidation runs before the PaintMethod check, so it happens even when the synchronous
         // paint is unavailable.
         surface.InvalidateVisual ();
         if (PaintMethod is null)
         {
            WarnCannotRepaint ();

            return;
         }

         var renderer = ((Avalonia.Rendering.IRenderRoot) surface).Renderer;
         // The whole client area, placed at the origin, is passed as the rectangle to paint.
         PaintMethod.Invoke (renderer, [new Avalonia.Rect (surface.ClientSize)]);
      }
      catch
         (Exception error) when (
            error is TargetInvocationException or InvalidOperationException or NotSupportedException or MemberAccessException)
      {
         //
         // A repaint that cannot run at this moment is not a reason to leave the application.
         //
      }
   }

   /// <summary>
   /// Gets a value indicating whether <see cref="Repaint"/> can work on the installed version.
   /// </summary>
   public static bool CanRepaint => PaintMethod is not null;

   /// <summary>
   /// This keeps the methods of IRenderer in a trimmed build, so the lookup by name below can still
   /// find Paint.
   /// </summary>
   [DynamicDependency (DynamicallyAccessedMemberTypes.PublicMethods | DynamicallyAccessedMemberTypes.NonPublicMethods, typeof (Avalonia.Rendering.IRenderer))]
   [UnconditionalSuppressMessage (
      "Trimming",
      "IL2075",
      Justification = "The DynamicDependency above keeps the methods of IRenderer.")]
   private static MethodInfo? FindPaintMethod ()
   {
      // Only an instance Paint taking exactly one Rect matches. Any other signature leaves
      // PaintMethod null and CanRepaint false.
      return typeof (Avalonia.Rendering.IRenderer).GetMethod (
         "Paint",
         BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance,
         [typeof (Avalonia.Rect)]);
   }

   private static void WarnCannotRepaint ()
   {
      //
      // Once per process: during a fault loop the repaint runs on every paint attempt, and the
      // warning must not be written each time.
      //
      if (!warnedCannotRepaint)
      {
         // The flag is static, so it is shared by every guard in the process.
         warnedCannotRepaint = true;

         Trace.TraceWarning (
            "The crash guard cannot paint the window again: IRenderer.Paint was not found. " +
            "The window draws again on its next resize.");
      }
   }

   //
   // The report is kept in every variant; a snapshot is handed to the log alongside it.
   //
   private (string? Log, bool Repeat) Write (CrashReport report, CrashSnapshot? document = null)
   {
      // The three channels can fire on different threads. The lock keeps CaughtCount and the three
      // last-report fields consistent with each other.
      lock (this.gate)
      {
         // The count rises before the repeat check, so suppressed repeats are still counted. Ten
         // repeats within the window give CaughtCount 10 but only one written report.
         this.CaughtCount++;

         var signature = report.Signature;

         //
         // A repeat without a document is not written again; a fault that recurs with a document
         // still is, because the author must be able to find the latest copy.
         //
         if (document is null && signature == this.lastSignature && report.Time - this.lastTime < RepeatWindow)
         {
            // Refreshing lastTime makes the window slide. A fault that recurs every 5 seconds is
            // written once and not again while it keeps recurring, because each gap stays under 10
            // seconds.
            this.lastTime = report.Time;

            return (this.lastLocation, Repeat: true);
         }

         //
         // A failing log must not take the error with it: the guard runs inside other faults.
         //
         string? location;

         try
         {
            location = this.log.Write (report, document);
         }
         catch (Exception)
         {
            // A null location marks a failed write. It is still remembered, so repeats inside the
            // window report null as well.
            location = null;
         }

         // These are updated after a failed write too, so a failing log still starts the repeat
         // window.
         this.lastSignature = signature;
         this.lastTime = report.Time;
         this.lastLocation = location;

         return (location, Repeat: false);
      }
   }

   private void OnDispatcherUnhandledException (object? sender, DispatcherUnhandledExceptionEventArgs e)
   {
      //
      // Left unhandled only for a fault raised while another one is being handled; the default
      // handling then decides what happens next.
      //
      e.Handled = this.HandleUserInterfaceError (e.Exception);
   }

   private void OnDomainUnhandledException (object? sender, UnhandledExceptionEventArgs e)
   {
      // ExceptionObject is typed as object. A thrown object that is not an Exception writes no
      // report.
      if (e.ExceptionObject is Exception exception)
      {
         this.HandleFatalError (exception);
      }
   }

   private void OnUnobservedTaskException (object? sender, UnobservedTaskExceptionEventArgs e)
   {
      this.HandleBackgroundError (e.Exception);

      //
      // The report was written; the fault counts as observed.
      //
      e.SetObserved ();
   }
}

/// <summary>
/// Gives <see cref="CrashGuard.Recovered"/> its arguments.
/// </summary>
///
/// <param name="report">
/// The stored report.
/// </param>
///
/// <param name="logLocation">
/// The location of the stored report, or null when nothing was written.
/// </param>
///
/// <param name="isRepeat">
/// true when the same error occurred shortly before and only the report was updated.
/// </param>
public sealed class CrashEventArgs (CrashReport report, string? logLocation, bool isRepeat) : EventArgs
{
   /// <summary>
   /// Gets the stored report.
   /// </summary>
   public CrashReport Report { get; } = report ?? throw new ArgumentNullException (nameof (report));

   /// <summary>
   /// Gets the location of the stored report, or null when storing failed.
   /// </summary>
   public string? LogLocation { get; } = logLocation;

   /// <summary>
   /// Gets a value indicating whether the same error occurred shortly before.
   /// </summary>
   public bool IsRepeat { get; } = isRepeat;
}
