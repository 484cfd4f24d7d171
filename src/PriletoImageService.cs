/*
 * The Windows service "PriletoImageService". It reads the bound account into Default and keeps one
 * started FileWatcher for each site whose isicc is "true". The panel sends command 130 after it
 * enables a site and 140 after it disables one.
 */
using BLL;
using Model;
using System;
using System.Collections.Generic;
using System.ServiceProcess;

namespace ImageCloudService
{
    public class PriletoImageService : ServiceBase
    {
        /// <summary>
        /// Started watchers by the site's image root path.
        /// </summary>
        private Dictionary<string, FileWatcher> watchers = new Dictionary<string, FileWatcher>();

        public PriletoImageService()
        {
            this.ServiceName = "PriletoImageService";
        }

        static void Main()
        {
            ServiceBase.Run(new PriletoImageService());
        }

        protected override void OnStart(string[] args)
        {
            string[] bind = ImageCloudClass.readBind();
            if (bind.Length > 2)
            {
                Default.ACCESSKEY = bind[0];
                Default.SECRETKEY = bind[1];
            }
            startWatchers();
        }

        protected override void OnStop()
        {
            stopWatchers(true);
        }

        protected override void OnCustomCommand(int command)
        {
            if (command == 130) startWatchers();
            else if (command == 140) stopWatchers(false);
        }

        /// <summary>
        /// Starts a watcher for each enabled site that has none.
        /// </summary>
        private void startWatchers()
        {
            lock (watchers)
            {
                foreach (T_Site site in BLLSiteClass.GetSiteList())
                {
                    if (site.isicc != "true" || watchers.ContainsKey(site.sitepath)) continue;
                    ConfEnty conf = new ConfEnty();
                    conf.BucketName = site.bucketname;
                    conf.ImagePath = site.sitepath;
                    conf.wPath = site.wpath;
                    FileWatcher watcher = new FileWatcher(conf);
                    watcher.start();
                    watchers.Add(site.sitepath, watcher);
                }
            }
        }

        /// <summary>
        /// Stops and disposes every watcher, or those whose site is no longer enabled.
        /// </summary>
        private void stopWatchers(bool all)
        {
            lock (watchers)
            {
                List<string> enabled = new List<string>();
                foreach (T_Site site in all ? new List<T_Site>() : BLLSiteClass.GetSiteList())
                {
                    if (site.isicc == "true") enabled.Add(site.sitepath);
                }
                foreach (string path in new List<string>(watchers.Keys))
                {
                    if (enabled.Contains(path)) continue;
                    watchers[path].stop();
                    watchers[path].Dispose();
                    watchers.Remove(path);
                }
            }
        }
    }
}
