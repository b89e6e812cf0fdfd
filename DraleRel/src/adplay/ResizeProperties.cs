/*
 * Declares the ResizeProperties type in the adplay namespace; being internal, it can only be
 * created or referenced from within this assembly.
 */
namespace DraleRel.adplay
{
	using System.Runtime.InteropServices.WindowsRuntime;

	using Windows.UI.Xaml;
	using Windows.UI.ViewManagement;
	using Windows.Graphics.Display;

	using DraleRel;

	using Windows.UI.Xaml.Media.Imaging;
	using Windows.UI.Notifications;

	using Windows.Storage;
	using Windows.Storage.Pickers;
	using Windows.UI.Popups;

	using DraleRel.adplay;

	using DraleRel.utils;
	using Windows.ApplicationModel.Activation;
	using Windows.UI.Xaml.Markup;

	/// <summary>
	/// Holds no settings and has only a default constructor.
	/// </summary>
	internal class ResizeProperties
	{
		/// <summary>
		/// The body is empty, so creating an instance takes no arguments and runs no setup.
		/// </summary>
		public ResizeProperties()
		{
		}
	}
}
