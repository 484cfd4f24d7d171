/*
 * Watches ImagePath combined with wPath, including sub-directories, and turns events on image
 * files into FswProc jobs on the thread pool. start makes sure the bucket exists, then enables
 * events, queues the full sync and starts a five-minute flush timer; stop removes the redirect,
 * disables events and saves the caches. Each folder's .imgacc list is loaded once into infodict
 * and shared with the jobs, all under sync_info. The timer writes the lists back and keeps them,
 * so a job that still holds one is saved by the next flush.
 */
using Common;
using DAL;
using Microsoft.Win32;
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.ServiceProcess;
using System.Text.RegularExpressions;
using System.Threading;
using System.Timers;
using System.Web.Configuration;
using Model;
using BLL;

namespace ImageCloudService
{
    /// <summary>
    /// Filter signature handed to FswProc; FileWatcher.compiled implements it.
    /// </summary>
    public delegate Boolean Compiled(string fullPath);
    public class FileWatcher : IDisposable
    {
        /// <summary>
        /// 定时刷新保存文件夹缓存信息
        /// </summary>
        private System.Timers.Timer timer;

        //IIS版本
        private int iisversion = getVersion();

        /// <summary>
        /// Maps a .imgacc file path to its cached list. The same list objects are handed to FswProc
        /// jobs, so their changes are included in the next flush.
        /// </summary>
        private Dictionary<String, List<String>> infodict = new Dictionary<string, List<string>>();

       

        /// <summary>
        /// FSW
        /// </summary>
        private FileSystemWatcher _watcher;

        /// <summary>
        /// 配置文件
        /// </summary>
        public ConfEnty conf;

        /// <summary>
        /// 正则表达式
        /// </summary>
        private Regex regex;

        /// <summary>
        /// True while the watcher raises events. It is false before start, after stop, and when
        /// start could neither find nor create the bucket.
        /// </summary>
        public Boolean IsStart
        {
            get
            { return _watcher.EnableRaisingEvents; }
        }

        private Hashtable creatting;

        /// <summary>
        /// Lock shared by getinfo, the timer flush, stop and every FswProc job. Dispose sets it to
        /// null.
        /// </summary>
        private object sync_info = new object();


        /// <summary>
        /// Matches paths that end in one of the Default.ETCS extensions, ignoring case:
        /// "a\Photo.PNG" passes and "a\photo.png.tmp" does not.
        /// </summary>
        public Boolean compiled(string fullPath)
        {
            return regex.Match(fullPath).Success;
        }


        /// <summary>
        /// Runs on a timer thread every 300000 ms, which is 5 minutes. While it holds sync_info,
        /// each cached list is written to its .imgacc path.
        /// </summary>
        public void flushtimer(object sender, ElapsedEventArgs e)
        {
            lock (sync_info)
            {
                foreach (string path in infodict.Keys)
                {
                    Util.flushInfo(infodict[path], path, conf.BucketName, sync_info);
                }
            }
            GC.Collect();
        }

        /// <summary>
        /// 获取本地文件缩写信息
        /// </summary>
        /// <param name="path"></param>
        /// <returns></returns>
        private List<String> getinfo(string path)
        {
            // Returns the cached list for a .imgacc path and loads it through Util.getfolderInfo
            // on first use. Holding sync_info stops two events for one folder from loading it
            // twice.
            lock (sync_info)
            {
                if (!infodict.ContainsKey(path))
                {
                    var infos = Util.getfolderInfo(path, conf.BucketName);
                    infodict.Add(path, infos);
                }

                return infodict[path];
            }
        }

        /// <summary>
        /// Sets up the watcher but leaves events off until start. A failure is only logged, so the
        /// object can be left with _watcher or regex null.
        /// </summary>
        public FileWatcher(ConfEnty conf)
        {
            try
            {
                try
                {
                    Common.PublicClass.log("监控的路径:" + conf.ImagePath + "==>" + conf.wPath);
                }
                catch (Exception ex) 
                {
                    Common.PublicClass.log("获取监控路径异常！");
                }
                this.conf = conf;

                // With the default ETCS the pattern is .*\.(?:bmp|jpeg|png|gif|jpg)$.
                this.regex = new Regex(String.Format(@".*\.(?:{0})$",Default.ETCS),RegexOptions.IgnoreCase);

                this.creatting = new Hashtable();

                _watcher = new FileSystemWatcher();
                _watcher.EnableRaisingEvents = false;
                _watcher.Path = Path.Combine(conf.ImagePath, conf.wPath);
                _watcher.IncludeSubdirectories = true;

                // Attributes and Security are in the filter, so one file can raise several Changed
                // events, and each of them queues its own upload. LastAccess is not: the upload reads
                // the file, which would raise another Changed event and upload it again, endlessly.
                _watcher.NotifyFilter = NotifyFilters.FileName
                                     | NotifyFilters.DirectoryName
                                     | NotifyFilters.Attributes
                                     | NotifyFilters.Size
                                     | NotifyFilters.LastWrite
                                     | NotifyFilters.CreationTime
                                     | NotifyFilters.Security;
                //消息订阅
                _watcher.Changed += new FileSystemEventHandler(_watcher_Changed);
                _watcher.Created += new FileSystemEventHandler(_watcher_Created);
                _watcher.Renamed += new RenamedEventHandler(_watcher_Renamed);
            }
            catch (Exception e)
            {
                Common.PublicClass.log("初始化异常：" + e.Message);
            }

        }



        /// <summary>
        /// Cuts the file name off a full path to get its folder with a trailing backslash:
        /// "D:\w\a\x.jpg" with Name "a\x.jpg" gives "D:\w\a\". Appending ".imgacc" then gives that
        /// folder's cache file.
        /// </summary>
        private string getFolder(string fullpath,string name)
        {
            if (name.Contains("\\"))
            {
                int k=name.LastIndexOf('\\');
                name = name.Substring(k+1);
            }
            return fullpath.Replace(name,"");
        }
        
        #region IDisposable 成员

        /// <summary>
        /// Sets conf and sync_info to null, and stop and the timer use both, so stop must run
        /// before Dispose.
        /// </summary>
        public void Dispose()
        {
            _watcher.Dispose();
            this.conf = null;
            regex = null;
            this.sync_info = null;
        }

        #endregion

        /// <summary>
        /// Events are enabled, the full sync is queued and the timer is started only when the
        /// bucket exists or could be created; otherwise the watcher stays off. Events are enabled
        /// before the sync is queued, so changes made during the sync are handled too.
        /// </summary>
        public void start()
        {
            Util.log("云加速启动中...");
            try
            {
                Util.log(string.Format("初始化存储空间:{0}", this.conf.BucketName));

                bool bucketReady = true;
                if (!CloudUtil.checkBucket(Default.ACCESSKEY, Default.SECRETKEY, this.conf.BucketName))
                {
                    Util.log("尝试创建存储空间");
                    if (!CloudUtil.createBucket(Default.ACCESSKEY, Default.SECRETKEY, this.conf.BucketName))
                    {
                        bucketReady = false;
                        Util.log("创建存储空间失败,开启加速失败");
                    }
                }
                if (bucketReady)
                { 

                this._watcher.EnableRaisingEvents = true;
                 begin_sync();
                //开启定时器
               
                        timer = new System.Timers.Timer();

                        //设置执行间隔
                        timer.Interval = 300000;

                        //添加事件
                        timer.Elapsed += new ElapsedEventHandler(flushtimer);

                        //启动timer服务
                        timer.Enabled = true;

                        timer.Start();
                }
            }
            catch (Exception e)
            {
                Util.log("初始化出错:"+e.Message);
            }
        }
        /// <summary>
        /// Disposes the timer if start made one, removes the redirect for the watched folder and
        /// saves every cached list.
        /// </summary>
        public void stop()
        {
            if (timer != null)
            {
                timer.Enabled = false;
                timer.Close();
                timer.Dispose();
            }
            //恢复跳转
            Util.log(string.Format("停止重定向{0}到http://imagehost.example/{1}",Path.Combine(conf.ImagePath, conf.wPath),conf.BucketName));
            Util.stopRedirect(Path.Combine(conf.ImagePath, conf.wPath));

            //停止监控
            Util.log(string.Format("停止监控 : {0}",_watcher.Path));
            _watcher.EnableRaisingEvents = false;

            //保存最后变化的文件贮存
            lock (sync_info)
            {
                foreach (string path in infodict.Keys)
                {
                    Util.flushInfo(infodict[path], path, conf.BucketName, sync_info);
                }
            }

        }


        /// <summary>
        /// Queues initupload with only conf, sync_info and the filter, which is all that method
        /// reads, and returns at once.
        /// </summary>
        public void begin_sync()
        {
            FswProc pt = new FswProc();
            pt.sync_info = this.sync_info;
            pt.conf = this.conf;
            pt.compiled = compiled;
            ThreadPool.QueueUserWorkItem(pt.initupload);
        }

        /// <summary>
        /// For a new image file, only loads its folder cache and marks the path in creatting; the
        /// upload is queued from the Changed event. A new directory is created in the bucket from
        /// its forward-slash name under wPath and parent part, for example "img/a/b" with parent
        /// "img/a".
        /// </summary>
        private void _watcher_Created(object sender, FileSystemEventArgs e)
        {
            Common.PublicClass.log("文件创建事件执行……");
               
                try
                {
                    if (File.Exists(e.FullPath))
                    {
                        if (!compiled(e.FullPath)) return;
                        string folder = getFolder(e.FullPath, e.Name);

                        //获取最新缓存信息
                        getinfo(folder + ".imgacc");
                        
                        lock (creatting.SyncRoot)
                        {
                            if (creatting.ContainsKey(e.FullPath)) return;
                            creatting.Add(e.FullPath, 0);
                        }
                    }
                    else if (Directory.Exists(e.FullPath))
                    {
                        //新建文件夹
                        string pathtofiles = Util.cloudPath(conf, e.Name);
                        string parentFolderPath = string.Empty;
                        if (pathtofiles.Contains("/"))
                        {
                            int n = pathtofiles.LastIndexOf('/');
                            parentFolderPath = pathtofiles.Substring(0, n);
                        }
                        CloudUtil.createFolder(Default.ACCESSKEY, Default.SECRETKEY, conf.BucketName, pathtofiles, parentFolderPath);
                    }
                }
                catch (Exception ex)
                {
                    Common.PublicClass.log("文件创建事件异常：" + ex.Message);
                }
           
        }

        #region 
        /// <summary>
        /// Every Changed event on an image path queues FswProc.oncreate with the folder's shared
        /// cache list and creatting. The path is not checked against creatting here.
        /// </summary>
        private  void _watcher_Changed(object sender, FileSystemEventArgs e)
        {
            Common.PublicClass.log("文件change事件执行……");
                try
                {
                    Common.PublicClass.log("获取图片名称未过滤："+e.FullPath+"\\"+e.Name);
                    
                    if (!compiled(e.FullPath)) return;
                    Common.PublicClass.log("获取图片名称：" + e.FullPath + "\\" + e.Name);
                    string folder = getFolder(e.FullPath,e.Name);
                    List<string> flist = getinfo(folder + ".imgacc");
                    
                    lock (creatting.SyncRoot)
                    {
                        
                        FswProc pt = new FswProc();
                        pt.sync_info = this.sync_info;
                        pt.folderInfo = flist;
                        pt.e = e;
                        pt.conf = conf;
                        pt.creatting = creatting;
                        ThreadPool.QueueUserWorkItem(pt.oncreate);
                    }
                }
                catch (Exception ex)
                {

                    Common.PublicClass.log("==>change:" + ex.Message);
                }
        }

        /// <summary>
        /// Looks at the new path: an image file goes to onrename, which renames it in the cloud and
        /// in the folder cache, and a directory goes to onfrename. Unlike the other handlers, this
        /// one catches no exceptions.
        /// </summary>
        private  void _watcher_Renamed(object sender, RenamedEventArgs e)
        {
            Common.PublicClass.log("重命名事件执行……");
            if (File.Exists(e.FullPath))
                {
                    if (!compiled(e.FullPath)) return;
                    string folder = getFolder(e.FullPath, e.Name);

                    //获取最新
                    List<string> flist = getinfo(folder + ".imgacc");

                    FswProc pt = new FswProc();
                    pt.sync_info = this.sync_info;
                    pt.folderInfo = flist;
                    pt.e = e;
                    pt.conf = conf;
                    ThreadPool.QueueUserWorkItem(pt.onrename);
                }
                else if (Directory.Exists(e.FullPath))
                {
                    FswProc pt = new FswProc();
                    pt.sync_info = this.sync_info;
                    pt.e = e;
                    pt.conf = conf;
                    ThreadPool.QueueUserWorkItem(pt.onfrename);
                }

        }



        #endregion

        /// <summary>
        /// Reads the IIS major version from HKLM\software\microsoft\inetstp into iisversion. It
        /// returns -1 when the key or value is missing or the read throws.
        /// </summary>
        private static int getVersion()
        {
            int intVersion = -1;
            try
            {


                string pathMachine = "software\\microsoft\\inetstp";
                RegistryKey key = Registry.LocalMachine.OpenSubKey(pathMachine);
                if (key != null)
                {
                    intVersion = Convert.ToInt32(key.GetValue("majorversion", -1));
                    key.Close();
                }
            }
            catch (Exception ex) { Util.log(ex.Message); }
            return intVersion;
        }


    }
}
