/*
 * Drives MainWindowViewModel end to end on real image folders. Setting SelectedPath starts a run,
 * and the tests wait for IsFinished. They then check which tools ran for each image, the saving
 * statistics, the temporary output folders, and that originals stay unchanged until
 * ApplyOptimizationViewModel or an image's own commands write them. SettingsUtil.Current is shared
 * state that every run reads, so the tests reset it before changing switches.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using CalmeTec.Core;
using CalmeTec.ViewModel;
using GalaSoft.MvvmLight.Messaging;
using Xunit;

namespace CalmeTec.Tests
{
    [Collection("App")]
    public class OptimizeTests
    {
        /// <summary>
        /// A folder of the three kinds, one image in a subfolder, one in an ignored folder, one with
        /// an ignored name and a text file, with the ignore settings that name them.
        /// </summary>
        static string LayOutFolder()
        {
            // skip* excludes the skipped folder and *_keep.png excludes icon_keep.png, so of the
            // seven files laid out only four images are expected in the list.
            AppFixture.ResetSettings();
            SettingsUtil.Current.GlobalFolderIgnore = "skip*";
            SettingsUtil.Current.GlobalIgnoreImage = "*_keep.png";
            var root = AppFixture.NewFolder();
            foreach (var name in new[] { "photo.png", "photo.jpg", "anim.gif" })
                File.Copy(Path.Combine(AppFixture.Data, name), Path.Combine(root, name));
            Directory.CreateDirectory(Path.Combine(root, "sub"));
            Directory.CreateDirectory(Path.Combine(root, "skipped"));
            File.Copy(Path.Combine(AppFixture.Data, "icon.png"), Path.Combine(root, "sub", "icon.png"));
            File.Copy(Path.Combine(AppFixture.Data, "icon.png"), Path.Combine(root, "skipped", "icon.png"));
            File.Copy(Path.Combine(AppFixture.Data, "icon.png"), Path.Combine(root, "icon_keep.png"));
            // A text file checks that files that are not images are left out of the list.
            File.WriteAllText(Path.Combine(root, "notes.txt"), "not an image");
            return root;
        }

        static MainWindowViewModel Optimize(string path)
        {
            var main = ViewModelInstances.GetMainPageInstance();
            // IsFinished is cleared first, so the wait below sees this run's end and not the
            // previous run's.
            main.IsFinished = false;
            main.SelectedPath = path;
            AppFixture.WaitFor(() => main.IsFinished);
            return main;
        }

        static OptimizedImageViewModel Image(MainWindowViewModel main, string name)
        {
            // Single fails the test if the name is missing or appears twice.
            return main.ImagesToProcess.Single(i => i.OptimizedImage.Original.Name == name);
        }

        static Dictionary<string, byte[]> Contents(string root)
        {
            // Byte snapshot of every file keyed by full path, used to prove that a run left the
            // folder untouched.
            return Directory.GetFiles(root, "*", SearchOption.AllDirectories).ToDictionary(f => f, File.ReadAllBytes);
        }

        [Fact]
        public void OptimizingAFolderShrinksEachAllowedImageIntoTheTemporaryFolder()
        {
            var root = LayOutFolder();
            var before = Contents(root);
            var main = ViewModelInstances.GetMainPageInstance();
            var idle = new List<bool>();
            // Records each IsIdle change, so the assertion can require exactly one switch to busy
            // (false) followed by one back to idle (true).
            System.ComponentModel.PropertyChangedEventHandler recordIdle = (s, e) => { if (e.PropertyName == "IsIdle") idle.Add(main.IsIdle); };
            main.PropertyChanged += recordIdle;
            Optimize(root);
            main.PropertyChanged -= recordIdle;
            Assert.Equal(new[] { false, true }, idle);

            // The PNG goes through two tools and the JPEG and GIF through one each; sub/icon.png
            // shows that subfolders are searched.
            var expected = new Dictionary<string, string>
            {
                { Path.Combine(root, "photo.png"), "optipng + deflopt" },
                { Path.Combine(root, "photo.jpg"), "jpegtran" },
                { Path.Combine(root, "anim.gif"), "gifsicle" },
                { Path.Combine(root, "sub", "icon.png"), "optipng + deflopt" },
            };
            Assert.Equal(expected.Keys.OrderBy(k => k), main.ImagesToProcess.Select(i => i.OptimizedImage.Original.FullName).OrderBy(k => k));
            foreach (var img in main.ImagesToProcess)
            {
                Assert.Equal(ProcessingStatus.Finished, img.Status);
                Assert.Equal(expected[img.OptimizedImage.Original.FullName], img.ProcessedWith);
                Assert.True(img.SavedPercentage > 0 && img.SavedBytes > 0);
                // Outputs go to a CalmeTec_ temporary folder, not beside the original.
                Assert.StartsWith(Path.Combine(Path.GetTempPath(), "CalmeTec_"), img.OptimizedImage.Optimized.FullName);
            }
            // SavedStats is rebuilt here from the per-image numbers. For example, 1 byte saved of
            // 3 gives 100/3 rounded to 33.33, and both byte totals pass through ConvertBytes.
            long saved = main.ImagesToProcess.Sum(i => i.SavedBytes.Value);
            long total = main.ImagesToProcess.Sum(i => i.OriginalLength);
            Assert.Equal(string.Format("Saved {0} ({1}%) from 4 files({2})", main.ConvertBytes(saved), Decimal.Round(100m * saved / total, 2), main.ConvertBytes(total)), main.SavedStats);
            Assert.Equal("Not started: 0, In progress: 0; Finished: 4", main.ProgressStatus);
            // Optimizing writes only to temporary folders, so the source tree is byte for byte as
            // it was.
            Assert.Equal(before, Contents(root));

            // A single file path is accepted too and yields a one-image list.
            var single = Optimize(Path.Combine(root, "photo.jpg"));
            Assert.Equal("jpegtran", single.ImagesToProcess.Single().ProcessedWith);
        }

        [Fact]
        public void ATaskSwitchedOffDoesNotRun()
        {
            var root = LayOutFolder();
            // With optipng and jpegtran off, the PNG is handled by deflopt alone, the JPEG reports
            // none, and neither log has a run line for a disabled tool.
            SettingsUtil.Current.OptiPngEnable = false;
            SettingsUtil.Current.JpegTranEnable = false;
            var main = Optimize(root);
            var png = Image(main, "photo.png");
            Assert.Equal("deflopt", png.ProcessedWith);
            Assert.DoesNotContain("Running optipng", png.OptimizedImage.Log);
            Assert.Contains("Running deflopt", png.OptimizedImage.Log);
            var jpg = Image(main, "photo.jpg");
            Assert.Equal("none", jpg.ProcessedWith);
            Assert.DoesNotContain("Running jpegtran", jpg.OptimizedImage.Log);

            // Turning deflopt off instead shows that each switch is read on its own for every run.
            SettingsUtil.Current.OptiPngEnable = true;
            SettingsUtil.Current.DeflOptEnable = false;
            png = Image(Optimize(root), "photo.png");
            Assert.Equal("optipng", png.ProcessedWith);
            Assert.DoesNotContain("Running deflopt", png.OptimizedImage.Log);
            AppFixture.ResetSettings();
        }

        [Fact]
        public void ChoosingAnotherFolderDuringARunOptimizesBothListsEachIntoItsTemporaryFolder()
        {
            AppFixture.ResetSettings();
            // Eight copies per folder give the first run enough work to still be in progress when
            // the second folder is chosen.
            var first = AppFixture.NewFolder();
            var second = AppFixture.NewFolder();
            for (int i = 0; i < 8; i++)
            {
                File.Copy(Path.Combine(AppFixture.Data, "photo.png"), Path.Combine(first, i + ".png"));
                File.Copy(Path.Combine(AppFixture.Data, "photo.png"), Path.Combine(second, i + ".png"));
            }
            var main = ViewModelInstances.GetMainPageInstance();
            main.SelectedPath = first;
            // The first list is copied before the switch, because choosing the second folder fills
            // ImagesToProcess with that folder's images.
            var images = main.ImagesToProcess.ToList();
            AppFixture.WaitFor(() => images.Any(i => i.Status == ProcessingStatus.InProgress));
            main.SelectedPath = second;
            images.AddRange(main.ImagesToProcess);
            // Both lists must finish, so choosing another folder must not cancel the first run.
            AppFixture.WaitFor(() => images.All(i => i.Status == ProcessingStatus.Finished));
            // Both runs see the end within half a second.
            System.Threading.Thread.Sleep(1500);
            // Every output, from either run, lies in a CalmeTec_ temporary folder, and neither
            // source folder gained any files.
            Assert.All(images, i => Assert.StartsWith(Path.Combine(Path.GetTempPath(), "CalmeTec_"), i.OptimizedImage.Optimized.FullName));
            Assert.Equal(8, Directory.GetFiles(first).Length);
            Assert.Equal(8, Directory.GetFiles(second).Length);
        }

        [Fact]
        public void AToolThatWritesMuchToItsErrorOutputStillFinishes()
        {
            AppFixture.ResetSettings();
            // optipng reports every trial on its error output, here for two passes.
            SettingsUtil.Current.OptiPngParameters = "-o7 -zm1-9 -full -v -simulate \"{0}\" \"{0}\"";
            var root = AppFixture.NewFolder();
            File.Copy(Path.Combine(AppFixture.Data, "icon.png"), Path.Combine(root, "icon.png"));
            // With -simulate, optipng writes no file, so only deflopt counts as having processed
            // the image, while the log still holds optipng's verbose output.
            var png = Optimize(root).ImagesToProcess.Single();
            Assert.Equal("deflopt", png.ProcessedWith);
            // Two Trying: lines, one for each repeated file argument, show that the whole error
            // output was read and the run went on to finish.
            Assert.Equal(2, Regex.Matches(png.OptimizedImage.Log, "Trying:").Count);
            AppFixture.ResetSettings();
        }

        [Fact]
        public void ApplyCopiesToAFolderOrOverwritesTheOriginalsThatSaveEnough()
        {
            var root = LayOutFolder();
            var before = Contents(root);
            var main = Optimize(root);
            var dest = AppFixture.NewFolder();
            // MinImprovement 0 lets every optimized image through; CanOverride holds for a list
            // made from a local folder, unlike a list from a web page.
            var copy = new ApplyOptimizationViewModel { CopyToFolder = true, PathToCopyShort = dest, MinImprovement = 0 };
            Assert.True(copy.CanOverride && copy.CanApply);
            copy.Apply();
            foreach (var img in main.ImagesToProcess)
            {
                // Copies keep their path relative to the chosen folder, so swapping root for dest
                // gives each copy's location.
                var copied = img.OptimizedImage.Original.FullName.Replace(root, dest);
                Assert.Equal(File.ReadAllBytes(img.OptimizedImage.Optimized.FullName), File.ReadAllBytes(copied));
            }
            Assert.Equal(before, Contents(root));

            main = Optimize(root);
            // The GIF's own saving becomes the threshold, so the GIF itself qualifies and images
            // that saved less keep their bytes.
            var threshold = Image(main, "anim.gif").SavedPercentage.Value;
            // A folder chosen before switching to overwriting is not copied to.
            var replace = new ApplyOptimizationViewModel { CopyToFolder = true, PathToCopyShort = AppFixture.NewFolder(), MinImprovement = threshold };
            replace.ReplaceExistingImages = true;
            replace.CopyToFolder = false;
            replace.Apply();
            Assert.Empty(Directory.GetFileSystemEntries(replace.PathToCopyShort));
            foreach (var img in main.ImagesToProcess)
            {
                var original = img.OptimizedImage.Original.FullName;
                // The file now holds the optimized bytes if its saving reached the threshold,
                // otherwise its original bytes; for example, with a threshold of 12.5, an image
                // saving 10 stays untouched.
                var expected = img.SavedPercentage >= threshold ? File.ReadAllBytes(img.OptimizedImage.Optimized.FullName) : before[original];
                Assert.Equal(expected, File.ReadAllBytes(original));
            }
            // photo.jpg is expected to save less than the GIF, so it keeps its original content.
            Assert.Equal(before[Path.Combine(root, "photo.jpg")], File.ReadAllBytes(Path.Combine(root, "photo.jpg")));
        }

        [Fact]
        public void PerImageCommandsShowOverwriteAndRemove()
        {
            var root = LayOutFolder();
            var main = Optimize(root);
            var logs = new List<LogViewMessage>();
            var diffs = new List<DiffViewMessage>();
            // The commands' messages are collected here instead of opening windows; unregistering
            // in finally keeps later tests from receiving them.
            Messenger.Default.Register<LogViewMessage>(this, logs.Add, true);
            Messenger.Default.Register<DiffViewMessage>(this, diffs.Add, true);
            try
            {
                var png = Image(main, "photo.png");
                png.LogCommand.Execute(null);
                png.DiffCommand.Execute(null);
                Assert.Equal(png.OptimizedImage.Log, logs.Single().Log);
                Assert.Contains("Running optipng", logs.Single().Log);
                Assert.Equal(png.OptimizedImage.Original.FullName, diffs.Single().OriginalPath);
                Assert.Equal(png.OptimizedImage.Optimized.FullName, diffs.Single().OptimizedPath);
            }
            finally
            {
                Messenger.Default.Unregister(this);
            }

            var gif = Image(main, "anim.gif");
            Assert.True(gif.CanBeOverwritten);
            // Overwrite copies the optimized GIF over the original, after which CanBeOverwritten
            // turns false.
            gif.OverwriteCommand.Execute(null);
            Assert.Equal(File.ReadAllBytes(gif.OptimizedImage.Optimized.FullName), File.ReadAllBytes(Path.Combine(root, "anim.gif")));
            Assert.False(gif.CanBeOverwritten);

            // Removing one image keeps the selection, while removing the last one clears
            // SelectedPath and ReadyToOptimize.
            gif.RemoveCommand.Execute(null);
            Assert.DoesNotContain(gif, main.ImagesToProcess);
            Assert.Equal(root, main.SelectedPath);
            // ToList takes a copy because each RemoveCommand changes ImagesToProcess during the
            // loop.
            foreach (var img in main.ImagesToProcess.ToList())
                img.RemoveCommand.Execute(null);
            Assert.Empty(main.ImagesToProcess);
            Assert.Null(main.SelectedPath);
            Assert.False(main.ReadyToOptimize);
        }
    }
}
