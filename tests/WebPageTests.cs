/*
 * Serves a small site through TestSite. It checks that WebUtils follows a meta refresh, gathers
 * each image address once and saves the images under their page paths. It then checks that the
 * main view model optimizes them and ApplyOptimizationViewModel copies them to a folder.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using CalmeTec.Core;
using CalmeTec.ViewModel;
using Xunit;

namespace CalmeTec.Tests
{
    [Collection("App")]
    public class WebPageTests
    {
        static byte[] Data(string name)
        {
            return File.ReadAllBytes(Path.Combine(AppFixture.Data, name));
        }

        [Fact]
        public void APageIsFollowedItsImagesSavedOptimizedAndCopiedUnderTheirPagePaths()
        {
            AppFixture.ResetSettings();
            // start.html only redirects with a meta refresh, so the images are found only if that
            // redirect is followed to site/page.html.
            var files = new Dictionary<string, byte[]>
            {
                { "/start.html", Encoding.ASCII.GetBytes("<html><head><meta http-equiv=\"refresh\" content=\"0; url=site/page.html\"></head></html>") },
                { "/site/page.html", Encoding.ASCII.GetBytes("<html><head><link rel=\"stylesheet\" href=\"css/site.css\" /></head><body>" +
                    "<img src=\"img/photo.png\" /><img src=\"img/photo.jpg\" /><img src=\"img/missing.png\" /><img src=\"img/logo\" />" +
                    "<div style=\"background:url('img/bg/anim.gif')\"></div></body></html>") },
                { "/site/css/site.css", Encoding.ASCII.GetBytes("body { background: url(../img/photo.jpg); }") },
                { "/site/img/photo.png", Data("photo.png") },
                { "/site/img/photo.jpg", Data("photo.jpg") },
                { "/site/img/bg/anim.gif", Data("anim.gif") },
                { "/site/img/logo", Data("icon.png") },
            };
            using (var site = new TestSite(files))
            {
                var start = site.Address + "start.html";
                var saveFolder = AppFixture.NewFolder();
                var images = new WebUtils(new Uri(start)).FindAllImages(FindImageType.All, saveFolder);

                // photo.jpg appears in both the page and the stylesheet but is expected once;
                // missing.png is listed even though the site has no such file.
                var found = new[] { "img/photo.png", "img/photo.jpg", "img/missing.png", "img/logo", "img/bg/anim.gif" }.Select(p => site.Address + "site/" + p);
                Assert.Equal(found.OrderBy(u => u), images.Keys.OrderBy(u => u));
                Assert.Equal(found.OrderBy(u => u), new ClientImageSave(new Uri(start)).GetImagesFromUrl().OrderBy(u => u));
                // An image that could not be downloaded maps to null instead of a saved path.
                Assert.Null(images[site.Address + "site/img/missing.png"]);
                foreach (var image in images.Where(i => i.Value != null))
                {
                    // An address without an extension is named after the image's format.
                    var path = new Uri(image.Key).AbsolutePath;
                    // Substring(6) drops the leading /site/, so for example /site/img/logo is
                    // saved as site/img/logo.png inside saveFolder.
                    Assert.Equal(Path.Combine(saveFolder, "site", path.Substring(6) + (Path.HasExtension(path) ? "" : ".png")), image.Value);
                    Assert.Equal(files[path], File.ReadAllBytes(image.Value));
                }

                // A relative address that the page holds twice becomes absolute once; an inline
                // image has no address.
                var photo = site.Address + "site/img/photo.png";
                Assert.Equal("<img src=\"" + photo + "\" /><img src=\"" + photo + "\" />",
                    new WebUtils(new Uri(start.Replace("start", "site/page"))).ReplaceRelativePaths("<img src=\"img/photo.png\" /><img src=\"img/photo.png\" />"));
                // ToAbsolute is not public, so reflection reaches it; a data: URI gives null.
                Assert.Null(typeof(ImageSaveBase).GetMethod("ToAbsolute", BindingFlags.NonPublic | BindingFlags.Instance)
                    .Invoke(new ClientImageSave(new Uri(start)), new object[] { "data:image/png;base64,iVBORw0KGgo=" }));

                // What EnterPageViewModel does with the saved images once the page is read.
                var main = ViewModelInstances.GetMainPageInstance();
                // Clearing first leaves only this page's images in the shared list.
                main.ImagesToProcess.Clear();
                foreach (var image in images.Where(i => !string.IsNullOrEmpty(i.Value)))
                    main.ImagesToProcess.Add(new OptimizedImageViewModel(new OptimizedImage(image.Value, image.Key)));
                main.FolderWithWebImages = new DirectoryInfo(saveFolder);
                main.IsFinished = false;
                main.SelectedPath = start;
                main.SetReadyToOptimize();
                AppFixture.WaitFor(() => main.IsFinished);
                // Four of the five addresses were saved, and each of those four images shrank.
                Assert.Equal(4, main.ImagesToProcess.Count(i => i.Status == ProcessingStatus.Finished && i.SavedBytes > 0));
                // The page address is placed at the top of the recent web pages.
                Assert.Equal(start, main.RecentWebPageList.First());

                var apply = new ApplyOptimizationViewModel();
                // For a list from a web page, overwriting the originals is not offered and copying
                // to a folder is preselected.
                Assert.False(apply.CanOverride);
                Assert.True(apply.CopyToFolder);
                var dest = AppFixture.NewFolder();
                apply.PathToCopyShort = dest;
                apply.MinImprovement = 0;
                apply.Apply();
                foreach (var img in main.ImagesToProcess)
                {
                    // Copies keep their layout under the save folder, so swapping saveFolder for
                    // dest gives each copy's location.
                    var copied = img.OptimizedImage.Original.FullName.Replace(saveFolder, dest);
                    Assert.Equal(File.ReadAllBytes(img.OptimizedImage.Optimized.FullName), File.ReadAllBytes(copied));
                }
            }
        }
    }
}
