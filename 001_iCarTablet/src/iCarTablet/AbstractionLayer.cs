/*
 * Gives the shared code platform-specific paths, local file picking and sample copying, through
 * one implementation fetched from the Xamarin.Forms DependencyService.
 */
using System.Threading.Tasks;
using Xamarin.Forms;
using Xamarin.Essentials;

namespace iCarTablet
{
	static class EnviromentAbstraction
	{
		public static IEnviromentAbstraction Current = DependencyService.Get<IEnviromentAbstraction>();
	} // class

	public interface IEnviromentAbstraction
	{
		string GetResourcePath();
		string GetPublicStoragePath();
		string GetPrivateStoragePath();
		Task<string> FilePickLocalAsync();
		void CopyScratchSamples(string dstDir);
	} // interface
} // namespace
