/*
 * Exposes AutoLISP functions that each open a modal WPF dialog, with its view model resolved from
 * the Autofac container, and return the confirmed settings to Lisp. After the dialog closes,
 * GetProperties picks the view model by the window's exact type and takes its model through
 * Content.GetModel(). ConvertPropertiesToResBuffer then flattens that model's public properties
 * into a Lisp association list. The static constructor configures the container before any command
 * resolves from it.
 */
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Internal;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.Runtime;
using NORSAVAN.Common.DependencyInjection;
using NORSAVAN.Common.Media;
using NORSAVAN.Library.Autofac;
using NORSAVAN.Library.LispFunctions;
using NORSAVAN.Library.ViewModels.Altitude;
using NORSAVAN.Library.ViewModels.CurveDimension;
using NORSAVAN.Library.ViewModels.Dimension;
using NORSAVAN.Library.ViewModels.Line;
using NORSAVAN.Library.ViewModels.Point;
using NORSAVAN.Library.ViewModels.Vertical;
using NORSAVAN.Library.Views.Altitude;
using NORSAVAN.Library.Views.CurveDimension;
using NORSAVAN.Library.Views.Dimension;
using NORSAVAN.Library.Views.Line;
using NORSAVAN.Library.Views.Point;
using NORSAVAN.Library.Views.Vertical;
using NORSAVAN.Model;
using NORSAVAN.Presentation.BaseClass;
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Windows;

using Autodesk.AutoCAD.Geometry;
using System.Windows.Interop;
using Application = Autodesk.AutoCAD.ApplicationServices.Core.Application;
using System.Linq;
using NORSAVAN.Library.ViewModels;

namespace NORSAVAN.Library {
	public class CommandManager {
		/// <summary>
		/// Runs once, before the first instance or static member is used, so every Resolve call
		/// below finds a configured container.
		/// </summary>
		static CommandManager() {
			AutofacConfig.ConfigureContainer();
		}

		#region Command functions
		[LispFunction("NORSAVAN_DialLevel")]
		public ResultBuffer RunAltitudeWindow(ResultBuffer res) {
			// When access is not allowed no window is created and null is returned, which Lisp
			// receives as nil.
			if(!SubscriptionFunctions.EnsureAccess("3578").Allowed) {
				return null;
			}

			AltitudeWindow window = new AltitudeWindow {
				DataContext = AutofacConfig.Resolve<AltitudeWindowViewModel>(),
				MinHeight = 650
			};
			// ShowCadDialog blocks until the window closes, so GetProperties reads the final
			// DialogResult and view model state.
			ShowCadDialog(window);
			return GetProperties(window);
		}

		[LispFunction("NORSAVAN_DialDistCurve")]
		public ResultBuffer RunCurveDimensionWindow(ResultBuffer res) {
			// Unlike the other dialog functions here, this one opens without a subscription access
			// check.
			CurveDimensionWindow window = new CurveDimensionWindow {
				DataContext = AutofacConfig.Resolve<CurveDimensionWindowViewModel>()
			};
			ShowCadDialog(window);
			return GetProperties(window);
		}

		[LispFunction("NORSAVAN_DialDistLine")]
		public ResultBuffer RunDimensionWindow(ResultBuffer res) {
			if(!SubscriptionFunctions.EnsureAccess("3578").Allowed) {
				return null;
			}

			DimensionWindow window = new DimensionWindow {
				DataContext = AutofacConfig.Resolve<DimensionWindowViewModel>()
			};
			ShowCadDialog(window);
			return GetProperties(window);
		}

		[LispFunction("NORSAVAN_DialPointFromLine")]
		public ResultBuffer RunLineWindow(ResultBuffer res) {
			if(!SubscriptionFunctions.EnsureAccess("3578").Allowed) {
				return null;
			}

			LineWindow window = new LineWindow {
				DataContext = AutofacConfig.Resolve<LineWindowViewModel>(),
				MinHeight = 750,
			};
			ShowCadDialog(window);
			return GetProperties(window);
		}

		[LispFunction("NORSAVAN_DialPointFromPoint")]
		public ResultBuffer RunPointWindow(ResultBuffer res) {
			if(!SubscriptionFunctions.EnsureAccess("3578").Allowed) {
				return null;
			}

			PointWindow window = new PointWindow {
				DataContext = AutofacConfig.Resolve<PointWindowViewModel>(),
				MinHeight = 750,
			};
			ShowCadDialog(window);
			return GetProperties(window);
		}

		[LispFunction("NORSAVAN_DialVertical")]
		public ResultBuffer RunVerticalWindow(ResultBuffer res) {
			if(!SubscriptionFunctions.EnsureAccess("3578").Allowed) {
				return null;
			}

			VerticalWindow window = new VerticalWindow {
				DataContext = AutofacConfig.Resolve<VerticalWindowViewModel>()
			};
			ShowCadDialog(window);
			return GetProperties(window);
		}

		private static void ShowCadDialog(Window window) {
			WindowInteropHelper wih = new WindowInteropHelper(window);
			// Owning the dialog by the AutoCAD main window handle lets CenterOwner place it over
			// AutoCAD and keeps it in front of that window.
			wih.Owner = Application.MainWindow.Handle;
			window.WindowStartupLocation = WindowStartupLocation.CenterOwner;
			window.ShowDialog();
		}

		private ResultBuffer GetProperties(Window currentWindow) {
			ResultBuffer resultBuffer = null;

			// DialogResult is a nullable bool; both false and null (closed without setting it)
			// return null, so a cancelled dialog gives nil in Lisp.
			if(currentWindow.DialogResult is not true) {
				return resultBuffer;
			}

			// Comparison is by exact type, so a window of any other type, including a subclass of
			// these, matches no branch and null is returned.
			if(currentWindow.GetType() == typeof(AltitudeWindow)) {
				AltitudeWindowViewModel vm = GetDataContext<AltitudeWindowViewModel>(currentWindow);
				AltitudeProfile profile = vm.Content.GetModel();
				PropertyInfo[] props = profile.GetType().GetProperties();
				resultBuffer = ConvertPropertiesToResBuffer(props, profile);
			}

			if(currentWindow.GetType() == typeof(CurveDimensionWindow)) {
				CurveDimensionWindowViewModel vm = GetDataContext<CurveDimensionWindowViewModel>(currentWindow);
				CurveDimensionProfile profile = vm.Content.GetModel();
				PropertyInfo[] props = profile.GetType().GetProperties();
				resultBuffer = ConvertPropertiesToResBuffer(props, profile);
			}

			if(currentWindow.GetType() == typeof(DimensionWindow)) {
				DimensionWindowViewModel vm = GetDataContext<DimensionWindowViewModel>(currentWindow);
				DimensionProfile profile = vm.Content.GetModel();
				PropertyInfo[] props = profile.GetType().GetProperties();
				resultBuffer = ConvertPropertiesToResBuffer(props, profile);
			}

			if(currentWindow.GetType() == typeof(LineWindow)) {
				LineWindowViewModel vm = GetDataContext<LineWindowViewModel>(currentWindow);
				LineProfile profile = vm.Content.GetModel();
				PropertyInfo[] props = profile.GetType().GetProperties();
				resultBuffer = ConvertPropertiesToResBuffer(props, profile);
			}

			if(currentWindow.GetType() == typeof(PointWindow)) {
				PointWindowViewModel vm = GetDataContext<PointWindowViewModel>(currentWindow);
				PointProfile profile = vm.Content.GetModel();
				PropertyInfo[] props = profile.GetType().GetProperties();
				resultBuffer = ConvertPropertiesToResBuffer(props, profile);
			}

			if(currentWindow.GetType() == typeof(VerticalWindow)) {
				VerticalWindowViewModel vm = GetDataContext<VerticalWindowViewModel>(currentWindow);
				VerticalProfile profile = vm.Content.GetModel();
				PropertyInfo[] props = profile.GetType().GetProperties();
				resultBuffer = ConvertPropertiesToResBuffer(props, profile);
			}

			return resultBuffer;
		}

		/// <summary>
		/// Throws when DataContext is null or of another type instead of handing null on to the
		/// caller.
		/// </summary>
		private static T GetDataContext<T>(Window window) where T : class {
			return window.DataContext as T ??
				   throw new NullReferenceException();
		}

		/// <summary>
		/// Builds a list of (name value) pairs inside one outer list; for example a profile with
		/// int Size = 3 and string Layer = "A" becomes (("Size" 3) ("Layer" "A")).
		/// </summary>
		private ResultBuffer ConvertPropertiesToResBuffer(PropertyInfo[] props, object profile) {
			List<TypedValue> typedValues = new();
			typedValues.Add(new TypedValue((int)LispDataType.ListBegin));

			foreach(PropertyInfo item in props) {
				string itemString = item.Name;
				object itemValue = item.GetValue(profile);


				// Any property whose name contains "RGB" must hold an RGBColor, otherwise this
				// throws; it is emitted as ("Name" (R G B Opacity)) with all four parts as 16-bit
				// integers.
				if(itemString.Contains("RGB")) {
					RGBColor rgb = itemValue as RGBColor ??
						throw new NullReferenceException();

					typedValues.Add(new TypedValue((int)LispDataType.ListBegin));
					typedValues.Add(new TypedValue((int)LispDataType.Text, itemString));
					typedValues.Add(new TypedValue((int)LispDataType.ListBegin));
					typedValues.Add(new TypedValue((int)LispDataType.Int16, rgb.R));
					typedValues.Add(new TypedValue((int)LispDataType.Int16, rgb.G));
					typedValues.Add(new TypedValue((int)LispDataType.Int16, rgb.B));
					typedValues.Add(new TypedValue((int)LispDataType.Int16, rgb.Opacity));
					typedValues.Add(new TypedValue((int)LispDataType.ListEnd));
					typedValues.Add(new TypedValue((int)LispDataType.ListEnd));

					// Skips the general pair-building below so the color pair is not emitted
					// twice.
					continue;
				}

				typedValues.Add(new TypedValue((int)LispDataType.ListBegin));
				typedValues.Add(new TypedValue((int)LispDataType.Text, itemString));

				// A null value still gets its pair, written as ("Name" nil), so the key is always
				// present.
				if(itemValue is null) {
					typedValues.Add(new TypedValue((int)LispDataType.Nil));
				}
				else {
					// Only int, enum, string and double values add an element; any other type,
					// such as bool, leaves just ("Name") with no value.
					if(itemValue.GetType() == typeof(int)) {
						typedValues.Add(new TypedValue((int)LispDataType.Int16, itemValue));
					}

					// A type whose direct base is Enum is an enum, and its value goes out with the
					// Text type code.
					if(itemValue.GetType().BaseType == typeof(Enum)) {
						typedValues.Add(new TypedValue((int)LispDataType.Text, itemValue));
					}

					if(itemValue.GetType() == typeof(string)) {
						typedValues.Add(new TypedValue((int)LispDataType.Text, itemValue.ToString()));
					}

					if(itemValue.GetType() == typeof(double)) {
						typedValues.Add(new TypedValue((int)LispDataType.Double, itemValue));
					}
				}

				typedValues.Add(new TypedValue((int)LispDataType.ListEnd));
			}

			// Closes the outer list opened before the loop, keeping begin and end markers
			// balanced.
			typedValues.Add(new TypedValue((int)LispDataType.ListEnd));

			return new ResultBuffer(typedValues.ToArray());
		}
		#endregion
	}
}
