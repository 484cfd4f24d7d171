/*
 * Carries out the cloud-side work for one watcher event, or for the first full sync, on a
 * thread-pool thread. FileWatcher fills the public fields before it queues one of the public
 * methods. The upload and rename handlers split the changed path into folder and file name, call
 * CloudUtil to upload or rename, and update the folder's shared sync list through Util with
 * sync_info passed along. Uploads that fail, and uploads whose follow-up steps throw, are appended
 * to waitUpload.txt in the program directory. initupload walks the whole image tree, uploads
 * whatever the .imgacc caches don't list as current, and turns on the site redirect when that walk
 * returns 0.
 */
using Common;
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Runtime.CompilerServices;
using System.Text;

namespace ImageCloudService
{
    public class FswProc

    {

        /// <summary>
        /// Lock object shared with FileWatcher. It is passed to every Util call that changes a sync
        /// list, so these threads and the flush timer use the same object.
        /// </summary>
        public  Object sync_info;
        /// <summary>
        /// Event arguments of the triggering watcher event, typed as object. oncreate and
        /// onsavedata cast them to FileSystemEventArgs and the rename handlers cast them to
        /// RenamedEventArgs, so each handler must be given the matching event.
        /// </summary>
        public  Object e;
        public ConfEnty conf;
        /// <summary>
        /// Paths marked by FileWatcher's Created handler and shared with it; access goes through
        /// its SyncRoot. The upload handlers remove the path once the upload call returns, whatever
        /// its result.
        /// </summary>
        public Hashtable creatting;
        /// <summary>
        /// Entries of the event folder's .imgacc cache. This is the same list object FileWatcher
        /// keeps in its dictionary, so changes made here reach the timed flush.
        /// </summary>
        public List<String> folderInfo;

        /// <summary>
        /// Extension filter set by begin_sync. sync_all_to_cloud uses it to skip non-image files
        /// and non-image cache entries.
        /// </summary>
        public Compiled compiled;

        /// <summary>
        /// Handles a Changed event. The relative name is switched to forward slashes, prefixed with
        /// wPath and split at the last slash: with wPath "img" and Name "a\b\c.jpg", folderPath
        /// becomes "img/a/b" and fileName becomes "c.jpg"; Name "c.jpg" gives folderPath "img".
        /// A result of 0 records the file and refreshes its URL; any other result goes to the
        /// retry file.
        /// </summary>
        public void oncreate(object o)
        {
            try
            {
                
                if (e == null) return;
                if (folderInfo == null) return;
                FileSystemEventArgs e1 = (FileSystemEventArgs)e;
                String fileName = Util.cloudPath(conf, e1.Name);
                string folderPath = string.Empty;
                if (fileName.Contains("/"))
                {
                    int n = fileName.LastIndexOf('/');
                    folderPath = fileName.Substring(0, n);
                    fileName = fileName.Substring(n + 1);
                }

                string msg = null;
                int result = CloudUtil.uploadFile(Default.ACCESSKEY, Default.SECRETKEY, conf.BucketName, e1.FullPath, fileName, folderPath, out msg);
                Util.log(result + "..." + msg);

                //移除正在创建的
                if (creatting != null)
                {
                    // Runs after the upload call and before the result check, so a failed upload
                    // also frees the path and a later Created event for it is not skipped.
                    lock (creatting.SyncRoot)
                    {
                        Util.log("creatting移除：" + e1.FullPath);
                        creatting.Remove(e1.FullPath);
                    }
                }


                if (result == 0)
                {

                    try
                    {
                        //获取修改时间作为云端修改时间
                        FileInfo info = new FileInfo(e1.FullPath);
                        // The local last-write time, as a ToBinary value stored as text, is the
                        // version that sync_all_to_cloud later compares through Util.ishavesync
                        // when it decides whether to upload again.
                        Int64 editTime = info.LastWriteTime.ToBinary();
                        Util.add(folderInfo, fileName, editTime.ToString(), sync_info);
                        // The bucket's bound domain is used when CloudUtil returns one; otherwise
                        // the URL is built from the bucket name on the default image host.
                        string domain = CloudUtil.getBoundDomain(Default.ACCESSKEY, Default.SECRETKEY, conf.BucketName);
                        string url = null;
                        if (domain != null)
                        {
                            url = string.Format("http://{0}/{1}", domain, CloudUtil.join(folderPath, fileName));
                        }
                        else
                        {
                            url = string.Format("http://{0}.imagehost.example/{0}/{1}", conf.BucketName, CloudUtil.join(folderPath, fileName));

                        }
                        string refreshRes = CloudUtil.refreshUrl(url);

                        Util.log("图片[" + e1.FullPath + "]上传成功，自动刷新图片缓存：" + refreshRes);
                    }
                    catch (Exception ex)
                    {
                        // A failure while reading the file time, updating the list or refreshing
                        // the URL also queues the file for retry, even though the upload itself
                        // returned 0.
                        Util.log(ex.Message + ", 等待手动刷新");
                        string infoLine = conf.BucketName + "," + e1.FullPath + "," + fileName + "," + folderPath;
                        saveUpload(infoLine);
                    }
                }
                else {
                    String infoLine = conf.BucketName + "," + e1.FullPath + "," + fileName + "," + folderPath;
                    saveUpload(infoLine);
                    Util.log("上传失败，记录下等待手动刷新:" + e1.FullPath);
                }
            }
            catch (Exception ex) 
            {
                PublicClass.log("===>异常：" + ex.Message);
            }
        }

        /// <summary>
        /// Follows the same flow as oncreate, with two differences: the path leaves creatting
        /// before the result is logged, and a successful upload is not logged.
        /// </summary>
        public void onsavedata(object o)
        {
            try
            {
                Util.log("进入刷新保存方法");
                if (e == null) return;
                if (folderInfo == null) return;
                FileSystemEventArgs e1 = (FileSystemEventArgs)e;
                String fileName = Util.cloudPath(conf, e1.Name);
                string folderPath = string.Empty;
                if (fileName.Contains("/"))
                {
                    int n = fileName.LastIndexOf('/');
                    folderPath = fileName.Substring(0, n);
                    fileName = fileName.Substring(n + 1);
                }

                string msg = null;
                int result = CloudUtil.uploadFile(Default.ACCESSKEY, Default.SECRETKEY, conf.BucketName, e1.FullPath, fileName, folderPath, out msg);

                //移除正在创建的
                if (creatting != null)
                {
                    lock (creatting.SyncRoot)
                    {
                        creatting.Remove(e1.FullPath);
                    }
                }

                Util.log(result + "..." + msg);
                if (result == 0)
                {

                    try
                    {
                        //获取修改时间作为云端修改时间
                        FileInfo info = new FileInfo(e1.FullPath);
                        Int64 editTime = info.LastWriteTime.ToBinary();
                        Util.add(folderInfo, fileName, editTime.ToString(), sync_info);
                        string domain = CloudUtil.getBoundDomain(Default.ACCESSKEY, Default.SECRETKEY, conf.BucketName);
                        string url = null;
                        if (domain != null)
                        {
                            url = string.Format("http://{0}/{1}", domain, CloudUtil.join(folderPath, fileName));
                        }
                        else
                        {
                            url = string.Format("http://{0}.imagehost.example/{0}/{1}", conf.BucketName, CloudUtil.join(folderPath, fileName));

                        }

                        CloudUtil.refreshUrl(url);
                    }
                    catch (Exception ex)
                    {
                        Util.log(ex.Message + ", 等待手动刷新");

                        string infoLine = conf.BucketName + "," + e1.FullPath + "," + fileName + "," + folderPath;
                        saveUpload(infoLine);
                    }
                }
                else
               {

                    string infoLine = conf.BucketName + "," + e1.FullPath + "," + fileName + "," + folderPath;
                    saveUpload(infoLine);
                    Util.log("上传失败，记录下等待手动刷新:" + e1.FullPath);
                }
            }
            catch (Exception ex) 
            {
                Common.PublicClass.log("刷新异常：" + ex.Message);
            }
        }


        /// <summary>
        /// Appends one retry line of the form bucket,fullPath,fileName,folderPath to
        /// waitUpload.txt. The whole file is read first, and the line is skipped if its text
        /// already occurs anywhere in the file. If the read fails, for example because the file
        /// does not exist yet, the error is logged and the line is still appended, since
        /// FileMode.Append creates a missing file. Text is encoded with Encoding.Default. Errors
        /// are logged and never thrown. Pool threads write it one at a time.
        /// </summary>
        [MethodImpl(MethodImplOptions.Synchronized)]
        private static void saveUpload(string saveres)
       {
            Common.PublicClass.log("图片上传异常后等待手动刷新配置信息地址：" + Default.BASEPATH + "\\waitUpload.txt");
            try
            {
                string saved = null;
                try
                {
                    using (StreamReader r = new StreamReader(Default.BASEPATH + "\\waitUpload.txt"))
                    {
                        saved = r.ReadToEnd();
                    }

                    if (saved.Contains(saveres))
                    {
                        return;
                    }
                }
                catch (Exception exs)
                {
                    Util.log("读取手动刷新内容失败： " + exs.Message);
                }
                using (FileStream fs = new FileStream(Default.BASEPATH + "\\waitUpload.txt", FileMode.Append))
                {
                    string line = saveres + "\r\n";
                    byte[] ebyte = Encoding.Default.GetBytes(line);
                    fs.Write(ebyte, 0, ebyte.Length);
                    fs.Flush();
                    fs.Close();
                }
            }
            catch (Exception ex)
            {
                Util.log("保存手动刷新内容失败： " + ex.Message);
            }
        }

        /// <summary>
        /// Handles a file rename. folderPath comes from the new name, prefixed with wPath as in
        /// oncreate, and both names are cut to their last segment, so "a\old.jpg" to "a\new.jpg"
        /// with wPath "img" renames old.jpg to new.jpg in folder "img/a". On success the sync list
        /// drops the old entry and gains the new name with the file's current write time. On failure only a log line is written, and nothing goes to
        /// the retry file.
        /// </summary>
        public void onrename(Object o)
        {
            try
            {
                if (e == null) return;
                if (folderInfo == null) return;
                RenamedEventArgs e1 = (RenamedEventArgs)e;
                String oldName = e1.OldName.Replace(@"\", "/");
                String newName = Util.cloudPath(conf, e1.Name);

                string folderPath = string.Empty;
                if (newName.Contains("/"))
                {
                    int n = newName.LastIndexOf('/');
                    folderPath = newName.Substring(0, n);
                    newName = newName.Substring(n + 1);
                }

                if (oldName.Contains("/"))
                {
                    int n = oldName.LastIndexOf('/');
                    oldName = oldName.Substring(n + 1);
                }


                bool result = CloudUtil.fileRename(Default.ACCESSKEY, Default.SECRETKEY,
                    conf.BucketName, folderPath, oldName,
                    newName);
                if (result)
                {
                    //获取修改时间作为云端修改时间
                    FileInfo info = new FileInfo(e1.FullPath);
                    Int64 editTime = info.LastWriteTime.ToBinary();
                    Util.remove(folderInfo, oldName, sync_info);
                    Util.add(folderInfo, newName, editTime.ToString(), sync_info);
                }
                else
                {
                    Util.log("云端重命名失败:" + e1.FullPath);
                }
            }
            catch (Exception ex) 
            {
                Common.PublicClass.log("云端重命名异常：" + ex.Message);
            }
        }

        /// <summary>
        /// Handles a directory rename, and no sync list is touched. Names are trimmed as in
        /// onrename, and fileRename receives the parent folder, the old name and the new name.
        /// </summary>
        public void onfrename(Object o)
        {
            try
            {
                if (e == null) return;
                RenamedEventArgs e1 = (RenamedEventArgs)e;
                String oldName = e1.OldName.Replace(@"\", "/");
                String newName = Util.cloudPath(conf, e1.Name);

                string folderPath = string.Empty;
                if (newName.Contains("/"))
                {
                    int n = newName.LastIndexOf('/');
                    folderPath = newName.Substring(0, n);
                    newName = newName.Substring(n + 1);
                }

                if (oldName.Contains("/"))
                {
                    int n = oldName.LastIndexOf('/');
                    oldName = oldName.Substring(n + 1);
                }


                bool result = CloudUtil.fileRename(Default.ACCESSKEY, Default.SECRETKEY,
                    conf.BucketName, folderPath, oldName, newName);
                if (!result)
                {
                    Util.log("云端重命名失败:" + e1.FullPath);
                }
            }
            catch (Exception ex)
            {
                Common.PublicClass.log("云端重命名异常：" + ex.Message);
            }
        }


        /// <summary>
        /// Turns an absolute directory into its bucket-relative folder. With ImagePath "D:\site"
        /// and input "D:\site\img\a\", the trailing backslash is dropped, ImagePath is removed,
        /// slashes become forward and the leading one is cut, giving "img/a". The image root itself
        /// gives an empty string.
        /// </summary>
        private string getParentFolder(string folderPath)
        {
            if (folderPath.EndsWith(@"\")) folderPath = folderPath.Substring(0, folderPath.Length - 1);
            folderPath = folderPath.Replace(conf.ImagePath, string.Empty);
            folderPath = folderPath.Replace("\\", "/");
            if (folderPath.StartsWith("/")) folderPath = folderPath.Substring(1);
            return folderPath;
        }

        /// <summary>
        /// Starts the first full sync and is queued by begin_sync. The site's status is set through
        /// BLLSiteClass to a syncing text first. If sync_all_to_cloud returns 0, the redirect is
        /// pointed at the bound domain (or at the bucket host plus bucket name when there is none)
        /// and the status becomes an enabled text; otherwise it becomes a failed text. An exception
        /// leaves the syncing status in place and is only logged.
        /// </summary>
        public void initupload(Object o)
        {
           try
            {
                BLL.BLLSiteClass.ModifySiteBySitePath(conf.ImagePath, "同步中");
                DirectoryInfo dir = new DirectoryInfo(Path.Combine(conf.ImagePath, conf.wPath));
                int result = sync_all_to_cloud(dir);
                if (result == 0)
                {
                    string domain = CloudUtil.getBoundDomain(Default.ACCESSKEY, Default.SECRETKEY, conf.BucketName);
                    Util.log(string.Format("设置重定向http://{0}", domain));
                    if (domain == null)
                    {
                        Util.setRedirect(conf, conf.BucketName + ".imagehost.example/" + conf.BucketName);
                    }
                    else
                    {
                        Util.setRedirect(conf, domain);
                    }
                    BLL.BLLSiteClass.ModifySiteBySitePath(conf.ImagePath, "已开启");
                }
                else
                {
                    BLL.BLLSiteClass.ModifySiteBySitePath(conf.ImagePath, "未成功");
                }

                
            }
            catch (Exception e)
            {
                Util.log("同步文件夹异常：" + e.ToString());
            }
            Util.log("同步图片结束!");
            GC.Collect();


        }

        /// <summary>
        /// 从本地文件夹按照fdir指明的路径开始，遍历整个文件夹的及其子文件夹的
        /// 所有文件，如果文件尚未传到云端，则上传
        /// </summary>
        private int sync_all_to_cloud(DirectoryInfo fdir)
        {
            // For each directory, files that pass compiled are checked against that folder's
            // .imgacc list. A file whose name and write time are not listed is uploaded and added;
            // a listed file is uploaded again only if its public URL fails HttpUtil.testUrl. The
            // return value is 0 when every upload tried here and below succeeded or none was
            // needed, 999 when storage is full, 1 when a directory threw, and otherwise the result
            // of a failed upload.
            int re = 0;
            int failed = 0;
            try
            {
                FileInfo[] localfileslist = fdir.GetFiles();

                if (localfileslist != null && localfileslist.Length > 0)
                {
                    //获取同步文件
                    string folder = fdir.FullName + @"\" + ".imgacc";

                    // This list belongs to this pass only and is saved by flushInfo below; it is
                    // separate from FileWatcher's cached lists.
                    List<String> infos = Util.getfolderInfo(folder,conf.BucketName);
                   
                    //存查询的本地文件名
                    List<String> lcFolder = new List<string>();

                    List<String> removeFiles = new List<string>();

                    //开始同步本地开启图片
                    foreach (FileInfo fs in localfileslist)
                    {
                        if (!this.compiled(fs.FullName)) continue;

                        // lcFolder holds the names of image files present locally; after the loop
                        // it is used to find cache entries whose file is gone.
                        lcFolder.Add(fs.Name);
                        Int64 ltime = fs.LastWriteTime.ToBinary();

                        //判断图片是否已同步的步骤如下：
                        //1.文件名与修改时间是否一致
                        //2.访问 http 失败则重新上传
                        if (!Util.ishavesync(infos,fs.Name,ltime.ToString()))
                        {
                            //直接上传
                            string msg = null;
                            string folderpath = getParentFolder(fs.DirectoryName);
                            string linfo = conf.BucketName + "," + fs.FullName + "," + fs.Name + "," + folderpath;
                            re = CloudUtil.uploadFile(Default.ACCESSKEY, Default.SECRETKEY, conf.BucketName, fs.FullName, fs.Name, folderpath, out msg);

                            if (re == 0)
                            {
                                Common.PublicClass.log(fs.FullName + "上传成功");
                                Util.add(infos, fs.Name, ltime.ToString(), sync_info);
                            }
                            else
                            {
                                // 999 is logged as storage being full and returns from this
                                // directory at once. The list is not saved, so uploads done
                                // earlier in this pass are not written to .imgacc.
                                if (re == 999)
                                {
                                    Util.log("存储空间已满，同步结束，请清除多余文件或购买存储空间！");
                                    return re;
                                }

                                Util.log("上传失败：" + fs.FullName);                               

                                 saveUpload(linfo);
                                 failed = re;
                            }
                            // A file uploaded just now skips the URL check below.
                            continue;
                        }

                        string parentFolder = getParentFolder(fs.DirectoryName);
                        string infoLine = conf.BucketName + "," + fs.FullName + "," + fs.Name + "," + parentFolder;
                        string msgs = null;
                        String url = string.Empty;
                        string domain = CloudUtil.getBoundDomain(Default.ACCESSKEY, Default.SECRETKEY, conf.BucketName);
                        
                        // An empty parentFolder means the file sits in the image root, so the URL
                        // has no folder segment.
                        if (parentFolder == "")
                        {
                            if (domain != null) url = string.Format("http://{0}/{1}", domain, fs.Name);
                            else url = string.Format("http://{0}.imagehost.example/{1}/{2}", conf.BucketName, conf.BucketName, fs.Name);
                        }
                        else
                        {
                            if (domain != null) url = string.Format("http://{0}/{1}/{2}", domain, parentFolder, fs.Name);
                            else url = string.Format("http://{0}.imagehost.example/{1}/{2}/{3}", conf.BucketName, conf.BucketName, parentFolder, fs.Name);
                        }

                        // Reached only when the cache lists the file as current. If the URL does
                        // not answer, the file is uploaded again, and the list is not changed
                        // because its entry is already there.
                        if (!HttpUtil.testUrl(url))
                        {
                            re = CloudUtil.uploadFile(Default.ACCESSKEY, Default.SECRETKEY, conf.BucketName, fs.FullName, fs.Name, parentFolder, out msgs);
                            if (re != 0) { Util.log("上传失败：" + fs.FullName);
                            if (re == 999)
                            {
                                Util.log("存储空间已满，同步结束，请清除多余文件或购买存储空间！");
                                return re;
                            }

                            Util.log("上传失败：" + fs.FullName);
                            
                            saveUpload(infoLine);
                            failed = re;
                            }
                        }

                    }
                    //对比删除
                    foreach (String name in infos)
                    {
                        if (!this.compiled(name)) continue;
                        if (!lcFolder.Contains(name))
                        {
                            removeFiles.Add(name);
                        }
                    }

                    // Stale names are collected in a first loop and removed in this second one,
                    // because Util.remove changes infos, which the first loop is still
                    // enumerating.
                    foreach (String name in removeFiles)
                    {
                        if (!this.compiled(name)) continue;
                        if (!lcFolder.Contains(name))
                        {
                            Util.remove(infos, name, sync_info);
                        }
                    }
                    // Writes this folder's list, with this pass's additions and removals, back to
                    // its .imgacc file.
                    Util.flushInfo(infos, folder, conf.BucketName, sync_info);

                }

                // recurse on subdirs.
                DirectoryInfo[] dirslist = fdir.GetDirectories();
                // Sub-directories are walked after the files, depth first. Each call catches its
                // own errors, so an unreadable folder is logged, skipped and counted as failed.
                if (dirslist != null && dirslist.Length > 0)
                {
                    foreach (DirectoryInfo ds in dirslist)
                    {
                        int sub = sync_all_to_cloud(ds);
                        if (sub != 0) failed = sub;
                    }

                }

            }/* 如果是没有权限访问或者是不存在的文件夹，则略过*/
            catch (Exception ex)
            {
                // An exception here also skips every sub-directory of this folder.
                Util.log(string.Format("目录检索错误:{0}", ex.ToString()));
                return 1;
            }
            return failed;
        }

    }
}
