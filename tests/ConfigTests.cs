using System.IO;
using Xunit;

namespace SelviVik.Tests
{
    public class ConfigTests
    {
        [Fact]
        public void Load_WritesDefaultsWhenMissing_AndReadsValuesBack()
        {
            string dir = Helpers.NewDir(), ini = Path.Combine(dir, "launcher.ini");
            LauncherConfig.Load(dir);
            Assert.True(File.Exists(ini));
            var c = LauncherConfig.Load(dir);
            Assert.Equal("loginp.exe", c.GameExe);
            Assert.Equal("patchlist.txt", c.UpdateList);
            Assert.True(c.KeepLauncherTop);

            File.WriteAllText(ini, "[launcher]\ngame_dir=/g\ngame_exe=x.exe\ngame_args=-a b\nkeep_top=0\n[update]\nbaseurl=http://h/\nmanifest=m.txt\n");
            c = LauncherConfig.Load(dir);
            Assert.Equal("/g", c.GameDir);
            Assert.Equal("x.exe", c.GameExe);
            Assert.Equal("-a b", c.GameArgs);
            Assert.False(c.KeepLauncherTop);
            Assert.Equal("http://h/", c.UpdateBaseUrl);
            Assert.Equal("m.txt", c.UpdateList);
        }
    }
}
