/*
 * Finds every {Binding path} in the window's XAML, locating the XAML from this source file's own
 * path. It then walks each dotted path from MainWindowViewModel, one property type per segment,
 * requiring every segment to be a public property.
 */
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;
using Xunit;

namespace evdaVik.Tests
{
    public class MainWindowViewTests
    {
        [Fact]
        public void EveryBindingNamesAPublicPropertyOfTheViewModel()
        {
            string xaml = File.ReadAllText(Path.Combine(Path.GetDirectoryName(SourceFile()), "..", "src", "MainWindow.xaml"));
            var paths = Regex.Matches(xaml, @"\{Binding ([\w.]+)").Cast<Match>().Select(m => m.Groups[1].Value).ToList();

            // Checking the count makes sure the pattern still finds every binding.
            Assert.Equal(15, paths.Count);
            foreach (string path in paths)
            {
                var type = typeof(MainWindowViewModel);
                foreach (string name in path.Split('.'))
                {
                    var property = type.GetProperty(name);
                    Assert.True(property != null, path + " is no public property");
                    type = property.PropertyType;
                }
            }
        }

        /// <summary>
        /// The compiler fills in this source file's path at build time, so the XAML is found next
        /// to the sources, not the build output.
        /// </summary>
        private static string SourceFile([CallerFilePath] string path = "")
        {
            return path;
        }
    }
}
