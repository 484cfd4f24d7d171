/*
 * Needs PostgreSQL with schema.sql (the "ImageCloud" connection string) and the replacement store
 * from stubs/ImageStore at ImageHost, started with ak=testak sk=testsk domain=127.0.0.1:8090.
 */
using BLL;
using Common;
using DAL;
using NUnit.Framework;
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;

namespace ImageCloudService.Tests
{
    /// <summary>
    /// Integration tests against the database and the store at Default.HOST; each test gets a fresh
    /// temp folder, reset keys and an empty t_site table.
    /// </summary>
    public class Tests
    {
        private string folder;

        [SetUp]
        public void SetUp()
        {
            // Sets the working directory to the test output folder, so relative paths used during
            // a test point there.
            Directory.SetCurrentDirectory(TestContext.CurrentContext.TestDirectory);
            // A GUID in the name keeps runs from sharing a folder.
            folder = Path.Combine(Path.GetTempPath(), "imgtest" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            // These must match the ak and sk the store was started with; tests that change them
            // rely on this reset.
            Default.ACCESSKEY = "testak";
            Default.SECRETKEY = "testsk";
            // Clears every site, so rows from earlier tests can't be picked up by the service or
            // by GetSiteBySitePath.
            DbHelper.Execute("DELETE FROM t_site");
        }

        private static string bucket()
        {
            // "t" plus eight hex digits, so each test works in a bucket of its own.
            return "t" + Guid.NewGuid().ToString("N").Substring(0, 8);
        }

        private static string stored(string bucketName, string path)
        {
            // The URL at which the store serves a stored file: host, bucket, then path.
            return Default.HOST + "/" + bucketName + "/" + path;
        }

        private static void waitFor(Func<bool> done)
        {
            // Polls every 200 ms up to 100 times, about 20 seconds, then asserts one final check.
            for (int i = 0; i < 100 && !done(); i++) Thread.Sleep(200);
            Assert.That(done(), Is.True);
        }

        private FswProc job(string name, string wPath)
        {
            // An empty sync list and its own lock object let the job's handlers be called
            // directly, without a FileWatcher.
            FswProc proc = new FswProc();
            proc.conf = new ConfEnty { BucketName = name, ImagePath = folder, wPath = wPath };
            proc.folderInfo = new List<string>();
            proc.sync_info = new object();
            return proc;
        }

        private static void bind(string access, string secret, string uname)
        {
            // Changes only the sys1001 row; a null argument stores SQL NULL.
            DbHelper.Execute("UPDATE t_systemset SET sys_access = @p0, sys_secret = @p1, clouduname = @p2 WHERE id = 'sys1001'", access, secret, uname);
        }

        [Test]
        public void FilterMatchesImageExtensionsOnly()
        {
            FileWatcher watcher = new FileWatcher(new ConfEnty { BucketName = "b", ImagePath = folder, wPath = "" });
            // Expects matching to ignore case and to need the image extension at the very end of
            // the name.
            Assert.That(watcher.compiled(@"a\Photo.PNG"), Is.True);
            Assert.That(watcher.compiled(@"a\photo.png.tmp"), Is.False);
        }

        [Test]
        public void SetClickRaisesTheNinthUseCount()
        {
            // getXml(2) gives comma-separated counts; index 8 is the ninth.
            int before = int.Parse(ImageCloudClass.getXml(2).Split(',')[8]);
            ImageCloudClass.setClick(2, 8);
            string[] counts = ImageCloudClass.getXml(2).Split(',');
            Assert.That(int.Parse(counts[8]), Is.EqualTo(before + 1));
        }

        [Test]
        public void SyncListKeepsNamesAndTimesPerBucket()
        {
            string path = Path.Combine(folder, ".imgacc");
            object lockObject = new object();
            List<string> list = new List<string>();
            Util.add(list, "a.jpg", "1", lockObject);
            // The second add replaces the first time, so a.jpg must read back with time 2 and not
            // 1.
            Util.add(list, "a.jpg", "2", lockObject);
            Util.add(list, "b.png", "3", lockObject);
            Util.flushInfo(list, path, "bk", lockObject);

            List<string> read = Util.getfolderInfo(path, "bk");
            Assert.That(read, Does.Contain("a.jpg").And.Contain("b.png"));
            Assert.That(Util.ishavesync(read, "a.jpg", "2"), Is.True);
            Assert.That(Util.ishavesync(read, "a.jpg", "1"), Is.False);
            // remove must drop both the bare name and its name|time entry.
            Util.remove(read, "a.jpg", lockObject);
            Assert.That(Util.ishavesync(read, "a.jpg", "2"), Is.False);
            Assert.That(read, Does.Not.Contain("a.jpg"));
            // A file saved for bucket bk reads as empty for any other bucket, and so does a
            // missing file.
            Assert.That(Util.getfolderInfo(path, "other"), Is.Empty);
            Assert.That(Util.getfolderInfo(Path.Combine(folder, "missing"), "bk"), Is.Empty);
        }

        [Test]
        public void SetSiteConfigEnablesAndDisablesTheSite()
        {
            DbHelper.Execute("INSERT INTO t_site (sitepath, bucketname) VALUES (@p0, 'b')", folder);
            // Mode 1 must set isicc to "true" with the enabled status text; mode 0 sets "false"
            // with the disabled text.
            ImageCloudClass.setSiteConfig(folder, 1);
            Model.T_Site site = BLLSiteClass.GetSiteBySitePath(folder)[0];
            Assert.That(site.isicc, Is.EqualTo("true"));
            Assert.That(site.iccs, Is.EqualTo("开启中"));
            ImageCloudClass.setSiteConfig(folder, 0);
            site = BLLSiteClass.GetSiteBySitePath(folder)[0];
            Assert.That(site.isicc, Is.EqualTo("false"));
            Assert.That(site.iccs, Is.EqualTo("未开启"));
        }

        [Test]
        public void ReadBindNeedsAllThreeValues()
        {
            bind("testak", "testsk", "user");
            Assert.That(ImageCloudClass.readBind(), Is.EqualTo(new[] { "testak", "testsk", "user" }));
            // With all three values bound, the bucket name is expected to start with the site
            // name's lowercase letters and digits: "My Site" gives mysite.
            Assert.That(ImageCloudClass.randomNameWithCreate("My Site"), Does.StartWith("1|mysite"));

            // A missing user name alone must empty readBind, null rdaccKey and refuse bucket
            // creation with a "0|" answer.
            bind("testak", "testsk", null);
            Assert.That(ImageCloudClass.readBind(), Is.Empty);
            Assert.That(ImageCloudClass.rdaccKey(), Is.Null);
            Assert.That(ImageCloudClass.randomNameWithCreate("x"), Is.EqualTo("0|您还没有登录,不能进行这个操作"));
        }

        [Test]
        public void WatcherStoresTheFolderImagesAndRedirects()
        {
            string name = bucket();
            File.WriteAllText(Path.Combine(folder, "a.jpg"), "a");
            File.WriteAllText(Path.Combine(folder, "b.png"), "b");
            FileWatcher watcher = new FileWatcher(new ConfEnty { BucketName = name, ImagePath = folder, wPath = "" });
            watcher.start();
            // Waits for .htaccess, then expects both images already stored and listed in .imgacc.
            waitFor(() => File.Exists(Path.Combine(folder, ".htaccess")));
            Assert.That(HttpUtil.testUrl(stored(name, "a.jpg")) && HttpUtil.testUrl(stored(name, "b.png")), Is.True);
            Assert.That(Util.getfolderInfo(Path.Combine(folder, ".imgacc"), name), Does.Contain("a.jpg").And.Contain("b.png"));
            // With wPath empty, the redirect target is the stored URL with the rewrite capture $1
            // as its path.
            Assert.That(File.ReadAllText(Path.Combine(folder, ".htaccess")), Does.Contain(stored(name, "$1")));
            watcher.stop();
            watcher.Dispose();
            // stop and Dispose are expected to remove the redirect.
            Assert.That(File.Exists(Path.Combine(folder, ".htaccess")), Is.False);
        }

        /// <summary>
        /// Mono raises no Renamed event on Linux, so the rename jobs get the event FileWatcher hands on.
        /// </summary>
        [Test]
        public void RenameJobsRenameFilesAndFoldersInTheStore()
        {
            string name = bucket(), msg, img = Path.Combine(folder, "img");
            Assert.That(CloudUtil.createBucket(Default.ACCESSKEY, Default.SECRETKEY, name), Is.True);
            Directory.CreateDirectory(Path.Combine(img, "a", "new"));
            File.WriteAllText(Path.Combine(img, "a", "new", "y.jpg"), "y");
            // Stores the bytes of y.jpg as x.jpg under img/a/old, so the store holds a folder for
            // the rename to move.
            CloudUtil.uploadFile(Default.ACCESSKEY, Default.SECRETKEY, name, Path.Combine(img, "a", "new", "y.jpg"), "x.jpg", "img/a/old", out msg);
            FswProc proc = job(name, "img");
            // RenamedEventArgs takes directory, new name, then old name, so this renames folder
            // a/old to a/new under img.
            proc.e = new RenamedEventArgs(WatcherChangeTypes.Renamed, img, "a/new", "a/old");
            proc.onfrename(null);
            Assert.That(HttpUtil.testUrl(stored(name, "img/a/new/x.jpg")), Is.True);

            // Lists x.jpg first, so the file rename can be checked to carry its entry over to
            // y.jpg.
            Util.add(proc.folderInfo, "x.jpg", "1", proc.sync_info);
            proc.e = new RenamedEventArgs(WatcherChangeTypes.Renamed, img, "a/new/y.jpg", "a/new/x.jpg");
            proc.onrename(null);
            Assert.That(HttpUtil.testUrl(stored(name, "img/a/new/y.jpg")) && !HttpUtil.testUrl(stored(name, "img/a/new/x.jpg")), Is.True);
            Assert.That(proc.folderInfo, Does.Contain("y.jpg").And.Not.Contain("x.jpg"));
        }

        /// <summary>
        /// Files at the root and in sub-folders of wPath land under wPath, and the refreshed URL is the stored one.
        /// </summary>
        [Test]
        public void UploadJobsStoreUnderWPathAndRefreshTheStoredUrl()
        {
            string name = bucket(), img = Path.Combine(folder, "img");
            Assert.That(CloudUtil.createBucket(Default.ACCESSKEY, Default.SECRETKEY, name), Is.True);
            Directory.CreateDirectory(Path.Combine(img, "a"));
            // r.jpg sits at the root of img and the others in sub-folder a, which covers both
            // cases.
            foreach (string file in new[] { "r.jpg", "a/c.jpg", "a/d.jpg" }) File.WriteAllText(Path.Combine(img, file), file);
            FswProc proc = job(name, "img");
            proc.e = new FileSystemEventArgs(WatcherChangeTypes.Changed, img, "r.jpg");
            proc.oncreate(null);
            proc.e = new FileSystemEventArgs(WatcherChangeTypes.Changed, img, "a/c.jpg");
            proc.oncreate(null);
            proc.e = new FileSystemEventArgs(WatcherChangeTypes.Changed, img, "a/d.jpg");
            proc.onsavedata(null);
            Assert.That(HttpUtil.testUrl(stored(name, "img/r.jpg")) && HttpUtil.testUrl(stored(name, "img/a/d.jpg")), Is.True);
            string log = File.ReadAllText(Path.Combine(Default.LOGPATH, DateTime.Now.ToString("yyyyMMdd") + ".log"));
            // Only the job for a/c.jpg is checked in the log: its line must carry the full local
            // path and the store's refresh answer.
            Assert.That(log, Does.Contain("图片[" + Path.Combine(img, "a/c.jpg") + "]上传成功，自动刷新图片缓存：refreshed"));
        }

        [Test]
        public void FullSyncFailingInASubFolderLeavesTheRedirectOff()
        {
            string name = bucket(), msg;
            Assert.That(CloudUtil.createBucket(Default.ACCESSKEY, Default.SECRETKEY, name), Is.True);
            File.WriteAllText(Path.Combine(folder, "a.jpg"), "a");
            // Stores a file named sub at the bucket root, so the store can't create the sub folder
            // and storing sub/x.jpg fails.
            CloudUtil.uploadFile(Default.ACCESSKEY, Default.SECRETKEY, name, Path.Combine(folder, "a.jpg"), "sub", "", out msg);
            Directory.CreateDirectory(Path.Combine(folder, "sub"));
            File.WriteAllText(Path.Combine(folder, "sub", "x.jpg"), "x");
            DbHelper.Execute("INSERT INTO t_site (sitepath, bucketname) VALUES (@p0, @p1)", folder, name);
            FswProc proc = job(name, "");
            // Borrows a real watcher's filter, so initupload picks the same images.
            proc.compiled = new FileWatcher(proc.conf).compiled;
            proc.initupload(null);
            // a.jpg at the root still goes up, but the failure in sub must keep .htaccess
            // unwritten and set the site's status to the failure text.
            Assert.That(HttpUtil.testUrl(stored(name, "a.jpg")) && !HttpUtil.testUrl(stored(name, "sub/x.jpg")), Is.True);
            Assert.That(File.Exists(Path.Combine(folder, ".htaccess")), Is.False);
            Assert.That(BLLSiteClass.GetSiteBySitePath(folder)[0].iccs, Is.EqualTo("未成功"));
        }

        [Test]
        public void UploadWithWrongSecretGoesToWaitUpload()
        {
            string name = bucket();
            File.WriteAllText(Path.Combine(folder, "w.jpg"), "w");
            // A wrong secret makes the store answer 403 to the upload.
            Default.SECRETKEY = "wrong";
            FswProc proc = job(name, "");
            proc.e = new FileSystemEventArgs(WatcherChangeTypes.Changed, folder, "w.jpg");
            proc.oncreate(null);
            Assert.That(proc.folderInfo, Is.Empty);
            // The failed upload must stay off the sync list and be queued in waitUpload.txt as
            // "bucket,full path".
            Assert.That(File.ReadAllText(Path.Combine(Default.BASEPATH, "waitUpload.txt")), Does.Contain(name + "," + Path.Combine(folder, "w.jpg")));
        }

        /// <summary>
        /// Exposes the protected service callbacks, so a test can drive start, custom commands and
        /// stop without the service control manager.
        /// </summary>
        private class Service : PriletoImageService
        {
            public void Start() { OnStart(null); }
            public void Command(int command) { OnCustomCommand(command); }
            public new void Stop() { OnStop(); }
        }

        [Test]
        public void ServiceSyncsEnabledSitesAndCommand140StopsThem()
        {
            string name = bucket();
            bind("testak", "testsk", "user");
            // Keys are cleared, so OnStart must load them from the bound row through readBind.
            Default.ACCESSKEY = Default.SECRETKEY = string.Empty;
            File.WriteAllText(Path.Combine(folder, "s.gif"), "s");
            DbHelper.Execute("INSERT INTO t_site (sitepath, bucketname, isicc) VALUES (@p0, @p1, 'true')", folder, name);
            Service service = new Service();
            service.Start();
            // Waits until the service has set the site's status to the synced value.
            waitFor(() => BLLSiteClass.GetSiteBySitePath(folder)[0].iccs == "已开启");
            Assert.That(HttpUtil.testUrl(stored(name, "s.gif")), Is.True);

            // The table changes first, because command 140 stops only watchers whose site is no
            // longer enabled.
            ImageCloudClass.setSiteConfig(folder, 0);
            service.Command(140);
            Assert.That(File.Exists(Path.Combine(folder, ".htaccess")), Is.False);
            File.WriteAllText(Path.Combine(folder, "late.gif"), "l");
            // The one-second pause gives a watcher that is still running time to upload late.gif.
            Thread.Sleep(1000);
            Assert.That(HttpUtil.testUrl(stored(name, "late.gif")), Is.False);
            service.Stop();
        }
    }
}
