/*
 * Starts a background subscription check when AutoCAD loads this extension and, in interactive
 * sessions, shows a startup reminder once the check is done and AutoCAD is idle. Initialize stores
 * the running task and subscribes to the Idle event; OnIdle polls that task on each idle event.
 * StopListening clears the task and unsubscribes once the reminder is shown, is not due, or fails.
 */
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.ApplicationServices.Core;
using Autodesk.AutoCAD.Runtime;
using NORSAVAN.Library.Autofac;
using NORSAVAN.Library.Licensing;
using NORSAVAN.Library.LispFunctions;
using NORSAVAN.Model.Licensing;
using System;
using System.Diagnostics;
using System.Threading.Tasks;
using Application = Autodesk.AutoCAD.ApplicationServices.Core.Application;
using Exception = System.Exception;

namespace NORSAVAN.Library {
	public sealed class SubscriptionExtension : IExtensionApplication {
		private Task<LicenseCheckResult> _startupCheck;

		public void Initialize() {
			// The check starts before the interactive test, so it also runs in non-interactive or
			// accoreconsole sessions, where its result is never read.
			Task<LicenseCheckResult> check = Task.Run(CheckSubscriptionAsync);

			using(Process process = Process.GetCurrentProcess()) {
				if(!Environment.UserInteractive || process.ProcessName.Equals("accoreconsole", StringComparison.OrdinalIgnoreCase)) {
					return;
				}

				_startupCheck = check;
				Application.Idle += OnIdle;
			}
		}

		private static async Task<LicenseCheckResult> CheckSubscriptionAsync() {
			try {
				return await AutofacConfig.Resolve<SubscriptionAccess>().WarmUpAsync().ConfigureAwait(false);
			} catch(Exception ex) {
				Trace.TraceWarning("Subscription startup: {0}", ex.GetType().Name);
				return new LicenseCheckResult { Status = "server-error" };
			}
		}

		private void OnIdle(object sender, EventArgs args) {
			Task<LicenseCheckResult> check = _startupCheck;
			// Returns until the task has finished, so GetResult below never blocks the UI thread.
			if(check == null || !check.IsCompleted) {
				return;
			}

			try {
				if(!SubscriptionReminders.InPeriod(check.GetAwaiter().GetResult(), DateTime.Today, true)) {
					StopListening();
					return;
				}

				Autodesk.AutoCAD.Windows.Window acadWindow = Application.MainWindow;
				Document activeDocument = Application.DocumentManager.MdiActiveDocument;
				// If the gate refuses or the editor is busy, the listener stays subscribed and
				// tries again on a later idle event; with no active document only the gate
				// decides.
				if(!SubscriptionCommandGate.CanShowOnIdle(acadWindow?.Handle ?? IntPtr.Zero) ||
				   activeDocument?.Editor.IsQuiescent == false) {
					return;
				}

				StopListening();
				SubscriptionFunctions.ShowStartupReminder();
			} catch(Exception ex) {
				StopListening();
				Trace.TraceWarning("Subscription startup reminder: {0}", ex.GetType().Name);
			}
		}

		private void StopListening() {
			_startupCheck = null;
			Application.Idle -= OnIdle;
		}

		public void Terminate() {
			// Unsubscribes only while still listening, since the handler may already have removed
			// itself.
			if(_startupCheck != null) {
				StopListening();
			}
		}
	}
}
