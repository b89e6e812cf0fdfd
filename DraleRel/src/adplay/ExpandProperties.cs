/*
 * Empty class with only a parameterless constructor and no data.
 */
namespace DraleRel.adplay
{
	using Windows.UI.Xaml.Media.Imaging;
	using DraleRel.utils;


	internal class ExpandProperties
	{
		public ExpandProperties()
		{
		}
	}
}
