/*
 * Holds the orientation an ad asks for; forceOrientation starts as AutoRotate until a command sets
 * it.
 */
namespace DraleRel.adplay
{
	using System.Runtime.InteropServices.WindowsRuntime;

	using Windows.UI.Xaml;
	using Windows.UI.ViewManagement;
	using Windows.Graphics.Display;

	using Windows.UI.Xaml.Media;

	using DraleRel;

	internal class OrientationProperties
	{
		public OrientationSetting forceOrientation { get; set; } = OrientationSetting.AutoRotate;
		public OrientationProperties()
		{
		}

	}
}
