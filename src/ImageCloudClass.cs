/*
 * Manages a Windows service and IIS setup for an image acceleration feature, plus small encrypted
 * usage counters. startsubservice and stopsubservice are the entry points. Starting records a
 * counter through setClick, launches setIISRedirect on a background thread guarded by
 * runiisredirect, marks matching sites on through setSiteConfig and sends a custom command to the
 * service; stopping deletes marker files under the site path, marks the sites off and sends
 * another command. setIISRedirect makes sure the service is registered (reSetServicePath) and that
 * IIS has a redirect module or, on older IIS, a rewrite filter, which it downloads and installs
 * through GetIISRewrite and installRewrite. Counters are stored as encrypted comma lists in
 * statistical.xml, read by getXml and written by saveXml, and ProjectInstaller registers the
 * service under the same name the other methods control.
 */
namespace ImageCloudService
{
  using BLL;
  using Common;
  using Microsoft.Win32;
  using Microsoft.Web.Administration;
  using Model;
  using System;
  using System.Collections.Generic;
  using System.ComponentModel;
  using System.Configuration.Install;
  using System.Data;
  using System.DirectoryServices;
  using System.IO;
  using System.Net.NetworkInformation;
  using System.ServiceProcess;
  using System.Threading;
  using System.Web;
  using System.Xml;
  public static class ImageCloudClass
  {
    /// <summary>
    /// When readBind finds stored credentials, returns the cloud helper's result, passing the
    /// access key, the secret and a one-element array holding siteName; otherwise returns a "0|"
    /// string, the same "status|message" shape startsubservice and stopsubservice use.
    /// </summary>
    public static string randomNameWithCreate(string siteName = "")
    {
      string[] account = rdaccKey();
      if (account != null)
      {
        string akid = account[0];
        string sk = account[1];
        return Common.CloudUtil.randomNameWithCreate(akid, sk, new string[] { siteName });
      }
      return "0|您还没有登录,不能进行这个操作";
    }
    /// <summary>
    /// Set by startsubservice before it starts the setIISRedirect thread and cleared in that
    /// method's finally block, so startsubservice skips starting another thread while it is true.
    /// </summary>
    public static bool runiisredirect = false;
    /// <summary>
    /// Cleared at the end of both reSetServicePath overloads; none of the methods here set it.
    /// </summary>
    public static bool runresetservicepath = false;
    /// <summary>
    /// BaseDirectory ends with a directory separator, so this yields a path like "C:\app\data";
    /// reSetServicePath copies an older install's data and log folders into these two folders.
    /// </summary>
    public static string DATAPATH = AppDomain.CurrentDomain.BaseDirectory + "data";
    public static string LOGPATH = AppDomain.CurrentDomain.BaseDirectory + "log";
    public static string EXEPATH = AppDomain.CurrentDomain.BaseDirectory + "ImageCloudService.exe";
    /// <summary>
    /// Returns readBind's access key, secret and user name, or null when readBind gave fewer than
    /// three items (no saved account, or the lookup failed).
    /// </summary>
    public static string[] rdaccKey()
    {
      string[] account = readBind();
      if (account.Length > 2)
      {
        return account;
      }
      return null;
    }
    /// <summary>
    /// Reconciles the registered service with this executable by building a list of shell commands
    /// and running them in one Cmd call. With no service key, it creates an auto-start service at
    /// EXEPATH and starts it. When ImagePath differs from EXEPATH (exact string compare), it stops
    /// the service, copies the old install's data and log folders here, repoints binPath and
    /// restarts it; when they are equal, it only starts it. If the key exists without an ImagePath
    /// value, the list stays empty.
    /// </summary>
    public static void reSetServicePath() {
      List<string> commds = new List<string>();
      RegistryKey key = Registry.LocalMachine.OpenSubKey("SYSTEM\\CurrentControlSet\\Services\\PriletoImageService");
      if (key != null)
      {
        object path = key.GetValue("ImagePath");
        if (path != null)
        {
          // Strips the exe name to get the old install folder, e.g. "D:\old\ImageCloudService.exe"
          // becomes "D:\old", whose data and log subfolders are copied.
          string pathto = path.ToString(), paths= pathto.Replace("\\ImageCloudService.exe", "");
          Common.PublicClass.log(paths);
          if (!EXEPATH.Equals(pathto))
          {
            commds.Add("net stop \"PriletoImageService\"");
            // xcopy /S includes subfolders, /X also copies audit, ownership and ACL settings, /Y
            // overwrites without prompting.
            commds.Add($"xcopy \"{paths}\\data\" \"{DATAPATH}\" /S /X /Y");
            commds.Add($"xcopy \"{paths}\\log\" \"{LOGPATH}\" /S /X /Y");
            // sc requires the space after "binPath=" and "start=".
            commds.Add($"sc config \"PriletoImageService\" binPath= \"{EXEPATH}\" start= auto");
            commds.Add("net start \"PriletoImageService\"");
            Common.PublicClass.log(commds[0] + "-2-" + DateTime.Now.ToString());
          }
          else
          {
            commds.Add("net start \"PriletoImageService\"");
            Common.PublicClass.log(commds[0] + "-1-" + DateTime.Now.ToString());
          }
        }
      }
      else
      {
        commds.Add($"sc create \"PriletoImageService\" binPath= \"{EXEPATH}\" start= auto");
        commds.Add("net start \"PriletoImageService\"");
        Common.PublicClass.log(commds[0] + "-0-" + DateTime.Now.ToString());
      }
      string result = Common.PublicClass.Cmd(commds.ToArray());
      runresetservicepath = false;
      Common.PublicClass.log(result);
    }
    /// <summary>
    /// Performs the same reconciliation for any named service and exe, taking the target path from
    /// the web app's bin folder. The local EXEPATH hides the static field, while DATAPATH and
    /// LOGPATH still point under the app base directory. The matching-path case uses sc start, and
    /// no result is logged.
    /// </summary>
    public static void reSetServicePath(string servicename,string serviceexe) {
      string EXEPATH = HttpRuntime.BinDirectory + serviceexe;
      List<string> commds = new List<string>();
      RegistryKey key = Registry.LocalMachine.OpenSubKey("SYSTEM\\CurrentControlSet\\Services\\"+ servicename);
      if (key != null) {
        object path = key.GetValue("ImagePath");
        if (path != null)
        {
          string pathto = path.ToString(), paths = pathto.Replace("\\" + serviceexe, "");
          if (!EXEPATH.Equals(pathto))
          {
            commds.Add("net stop \"" + servicename + "\"");
            commds.Add($"xcopy \"{paths}\\data\" \"{DATAPATH}\" /S /X /Y");
            commds.Add($"xcopy \"{paths}\\log\" \"{LOGPATH}\" /S /X /Y");
            commds.Add("sc config \"" + servicename + $"\" binPath= \"{EXEPATH}\" start= auto");
            commds.Add("net start \"" + servicename + "\"");
          }
          else
          {
            commds.Add("sc start \"" + servicename + "\"");
          }
        }
      }
      else
      {
        commds.Add("sc create \"" + servicename + $"\" binPath= \"{EXEPATH}\" start= auto");
        commds.Add("net start \"" + servicename +  "\"");
      }
      Common.PublicClass.Cmd(commds.ToArray());
      runresetservicepath = false;
    }
    /// <summary>
    /// Reads the settings row "sys1001" and returns access key, secret and cloud user name only
    /// when all three are non-empty; otherwise, or on any exception such as a missing row, it
    /// returns an empty array.
    /// </summary>
    public static string[] readBind()
    {
      List<string> list = new List<string>();
      try
      {
        T_SystemSet account = BLL.BLLSystemSetClass.GetEntityByID("sys1001");
        if (!(string.IsNullOrEmpty(account.sys_access) || string.IsNullOrEmpty(account.sys_secret) || string.IsNullOrEmpty(account.clouduname)))
        {
          list.Add(account.sys_access);
          list.Add(account.sys_secret);
          list.Add(account.clouduname);
        }
      }
      catch
      {
      }
      return list.ToArray();
    }
    /// <summary>
    /// Thread entry for startsubservice; obj is the app base directory, used only on the older-IIS
    /// branch as the download and install folder. The finally block clears runiisredirect however
    /// the method ends, letting the next start launch it again.
    /// </summary>
    public static void setIISRedirect(object obj)
    {
      try
      {
        string[] cmd;
        Common.PublicClass.log("开启云加速");
        // A missing service is registered and started; an existing service that is not running is
        // stopped and started, then given three seconds before the IIS work continues.
        if (!Common.PublicClass.ServiceIsExisted("PriletoImageService"))
        {
          reSetServicePath();
        }
        else if (Common.PublicClass.ServiceIsExisted("PriletoImageService") && !Common.PublicClass.IsServiceStart("PriletoImageService"))
        {
          cmd = new string[] { "net stop \"PriletoImageService\"", "net start \"PriletoImageService\"" };
          Common.PublicClass.Cmd(cmd);
          Thread.Sleep(3000);
        }
        RegistryKey key = Registry.LocalMachine.OpenSubKey(@"software\microsoft\inetstp");
        if (key != null)
        {
          // The inetstp MajorVersion value picks the branch: above 6 uses the IIS 7+ configuration
          // API, while 6 or a missing value (default -1) takes the metabase branch.
          int majorversion = Convert.ToInt32(key.GetValue("majorversion", -1));
          key.Close();
          if (majorversion > 6)
          {
            Common.PublicClass.log("进入IIS7");
            bool hasRedirectModule = false;
            try
            {
              using (ServerManager serverManager = new ServerManager())
              {
                Configuration applicationHostConfiguration = serverManager.GetApplicationHostConfiguration();
                ConfigurationSection section = applicationHostConfiguration.GetSection("system.webServer/globalModules");
                ConfigurationElementCollection collection = section.GetCollection();
                // Scans the global modules for the redirect module by name; any failure while
                // reading the configuration counts as absent, so the install command runs.
                foreach (ConfigurationElement element in collection)
                {
                  if (element["name"].ToString() == "HttpRedirectionModule")
                  {
                    hasRedirectModule = true;
                    break;
                  }
                }
              }
            }
            catch (Exception ex)
            {
              hasRedirectModule = false;
              Common.PublicClass.log("加速引发异常：" + ex.Message);
            }
            if (!hasRedirectModule)
            {
              // pkgmgr installs the IIS HttpRedirect feature; start /w waits for it to finish and
              // /norestart suppresses a reboot.
              cmd = new string[] { "start /w pkgmgr /norestart /iu:IIS-HttpRedirect" };
              Common.PublicClass.Cmd(cmd);
            }
          }
          else
          {
            Common.PublicClass.log("进入IIS6");
            try
            {
              // Searches the metabase filter list for an existing rewrite filter; only when none
              // matches is the package downloaded and installed into the base directory.
              DirectoryEntry filters = new DirectoryEntry("IIS://localhost/W3SVC/Filters");
              DirectoryEntry rewrite = null;
              foreach (DirectoryEntry filter in filters.Children)
              {
                Common.PublicClass.log("进入循环判断");
                if (filter.SchemaClassName == "IIsFilter")
                {
                  Common.PublicClass.log("进入循环判断IIsFilter");
                  if (filter.Name == "ISAPI_Rewrite3")
                  {
                    rewrite = filter;
                    Common.PublicClass.log("rewrite:" + rewrite.ToString());
                  }
                }
              }
              if (rewrite == null)
              {
                installRewrite(obj.ToString());
              }
            }
            catch (Exception ex)
            {
              Common.PublicClass.log(ex.ToString() + "," + ex.StackTrace);
            }
          }
        }
      }
      catch (Exception ex)
      {
        Common.PublicClass.log(ex.ToString() + "," + ex.StackTrace);
      }
      finally
      {
        runiisredirect = false;
      }
    }
    /// <summary>
    /// Installs the package that GetIISRewrite prepares under sWebPath + "rewrite\", so sWebPath
    /// must end with a separator. It runs the msi quietly without a reboot, finds the install
    /// folder from the uninstall registry, overwrites three files with the package copies and
    /// registers the filter in the metabase. Returns "" on success or when the msi is absent,
    /// otherwise an error message; setIISRedirect ignores the result.
    /// </summary>
    private static string installRewrite(string sWebPath)
    {
      Common.PublicClass.log("进入判断安装,path:"+ sWebPath);
      GetIISRewrite(sWebPath);

      string fileiisex = sWebPath + "rewrite\\ISAPI_Rewrite3_0104.msi";
      if (System.IO.File.Exists(fileiisex))
      {
        // cd makes the relative msi path resolve, and start /wait blocks until the installer
        // finishes, so the registry scan below can see its entry.
        string[] cmd = new string[]{
          "cd \""+sWebPath+"\"",
          "taskkill /im \"mmc.exe\" /f",
          "start /wait rewrite\\ISAPI_Rewrite3_0104.msi /QB REBOOT=Suppress"
        };
        Common.PublicClass.log(Common.PublicClass.Cmd(cmd));
        try
        {
          object ObjDisplayName = null;
          string SavePath = null;
          RegistryKey rk = null;
          RegistryKey rk2 = Registry.LocalMachine.OpenSubKey("Software\\Microsoft\\Windows\\CurrentVersion\\Uninstall");
          try
          {
            // Walks every uninstall entry looking for the package's display name; its DisplayIcon
            // path minus the file name is the install folder, e.g. "E:\x\y\a.dll" gives "E:\x\y".
            foreach (string VersionNumber in rk2.GetSubKeyNames())
            {
              rk = rk2.OpenSubKey(VersionNumber);
              ObjDisplayName = rk.GetValue("DisplayName");

              if (ObjDisplayName != null)
              {
                if (ObjDisplayName.ToString().Equals("Helicon ISAPI_Rewrite 3"))
                {
                  SavePath = rk.GetValue("DisplayIcon").ToString();
                  SavePath = SavePath.Substring(0, SavePath.LastIndexOf("\\"));
                  rk.Close();
                  break;
                }
              }
              rk.Close();
            }
          }
          catch (Exception connExp)
          {
            Common.PublicClass.log(connExp.ToString() + "," + connExp.StackTrace);
            rk2.Close();
            return connExp.Message;
          }
          rk2.Close();
          if (SavePath == null) return "未找到ISAPI_Rewrite安装目录";
          try
          {//替换文件
            // Old files are deleted and then replaced with the downloaded copies; a failure here
            // returns before the filter is registered.
            if (System.IO.File.Exists(SavePath + "\\ISAPI_Rewrite.dll"))
            {
              System.IO.File.Delete(SavePath + "\\ISAPI_Rewrite.dll");
            }
            if (System.IO.File.Exists(SavePath + "\\ISAPI_RewriteSnapin.dll"))
            {
              System.IO.File.Delete(SavePath + "\\ISAPI_RewriteSnapin.dll");
            }
            if (System.IO.File.Exists(SavePath + "\\httpd.conf"))
            {
              System.IO.File.Delete(SavePath + "\\httpd.conf");
            }
            System.IO.File.Copy(sWebPath + "rewrite\\ISAPI_Rewrite.dll", SavePath + "\\ISAPI_Rewrite.dll", true);
            System.IO.File.Copy(sWebPath + "rewrite\\ISAPI_RewriteSnapin.dll", SavePath + "\\ISAPI_RewriteSnapin.dll", true);
            System.IO.File.Copy(sWebPath + "rewrite\\httpd.conf", SavePath + "\\httpd.conf", true);
          }
          catch (Exception e)
          {
            Common.PublicClass.log(e.ToString() + "," + e.StackTrace);
            return e.Message;
          }
          try
          {
            DirectoryEntry sites = new DirectoryEntry("IIS://localhost/W3SVC/Filters");
            DirectoryEntry rewrite = null;
            foreach (DirectoryEntry value in sites.Children)
            {
              if (value.SchemaClassName == "IIsFilter")
              {//过滤器
                if (value.Name == "ISAPI_Rewrite")
                {
                  rewrite = value;
                }
              }
            }
            // The filter is added only if absent, then appended to the global FilterLoadOrder. An
            // empty order becomes ",name", which TrimStart reduces to just the name, and iisreset
            // makes IIS load it.
            if (rewrite == null)
            {//添加ISAPI_Rewrite
              rewrite = sites.Children.Add("ISAPI_Rewrite", "IIsFilter");
              rewrite.InvokeSet("FilterPath", new object[] { SavePath + "\\ISAPI_Rewrite.dll" });
              rewrite.InvokeSet("FilterDescription", new object[] { "ISAPI_Rewrite v3.0" });
              rewrite.CommitChanges();

              sites.InvokeSet("FilterLoadOrder", new object[] { (sites.InvokeGet("FilterLoadOrder") + ",ISAPI_Rewrite").TrimStart(',') });
              sites.CommitChanges();
              cmd = new string[] { "iisreset" };
              Common.PublicClass.Cmd(cmd);
            }
          }
          catch (Exception e)
          {
            Common.PublicClass.log(e.ToString() + "," + e.StackTrace);
            return e.Message;
          }
        }
        catch (Exception connExp)
        {
          Common.PublicClass.log(connExp.ToString() + "," + connExp.StackTrace);
          return connExp.Message;
        }
      }
      return "";
    }
    /// <summary>
    /// Refreshes pagpath + "rewrite\" from a zip. The existing folder and zip are deleted first, so
    /// the later check normally passes and a fresh copy is downloaded. It tries the primary
    /// address; if that fails and the backup host from AppSettings "RewriteBackupHost" answers a
    /// one-second ping, it tries that host's port 8888, and otherwise a mirror. The zip is deleted
    /// only after a successful unzip, and all errors are logged and swallowed.
    /// </summary>
    public static void GetIISRewrite(string pagpath)
    {
      try
      {
        if (!System.IO.Directory.Exists(pagpath))
        {
          System.IO.Directory.CreateDirectory(pagpath);
        }
        if (System.IO.Directory.Exists(pagpath + "rewrite\\"))
        {
          System.IO.Directory.Delete(pagpath + "rewrite\\", true);
        }
        if (System.IO.File.Exists(pagpath + "rewrite.zip"))
        {
          System.IO.File.Delete(pagpath + "rewrite.zip");
        }
        if (!System.IO.Directory.Exists(pagpath + "rewrite\\") && !System.IO.File.Exists(pagpath + "rewrite.zip"))
        {
          //下载压缩包
          bool downloaded = Common.PublicClass.NetDownloadFile("http://servermanager.downloads.example/servermanager/most/rewrite.zip", pagpath + "rewrite.zip");
          if (!downloaded)
          {
            //备用下载地址
            Ping p = new Ping();
            string backupHost = System.Configuration.ConfigurationManager.AppSettings["RewriteBackupHost"];
            // A null or unresolvable host makes Send throw, which skips the remaining downloads
            // and lands in the outer catch.
            PingReply r = p.Send(backupHost, 1000);
            if (r.Status == IPStatus.Success)
            {
              bool backupDownloaded = Common.PublicClass.NetDownloadFile("http://" + backupHost + ":8888/rewrite.zip", pagpath + "rewrite.zip");
              if (!backupDownloaded)
              {
                Common.PublicClass.DownloadFile("http://mirror.downloads.example/most/rewrite.zip", pagpath + "rewrite.zip");
              }
            }
            else
            {
              Common.PublicClass.DownloadFile("http://mirror.downloads.example/most/rewrite.zip", pagpath + "rewrite.zip");
            }
          }
          //zip压缩包解压到指定的目录
          bool unzipped = Common.ZipClass.UnZip(pagpath + "rewrite.zip", pagpath + "rewrite\\");
          if (unzipped)
          {
            try
            {
              System.IO.File.Delete(pagpath + "rewrite.zip");
            }
            catch
            {
            }
          }
        }
      }
      catch (Exception e)
      {
        Common.PublicClass.log("下载伪静态异常,异常原因：" + e.Message);
      }
    }

    /// <summary>
    /// Marks every site whose path matches imagePath as accelerated (status 1) or not (any other
    /// value), setting both the flag string and the status text, and saves each one; errors are
    /// ignored.
    /// </summary>
    public static void setSiteConfig(string imagePath, int status)
    {
      try
      {
        List<T_Site> list = BLL.BLLSiteClass.GetSiteBySitePath(imagePath);
        if (list.Count > 0)
        {
          foreach (T_Site site in list)
          {
            if (status == 1)
            {
              site.isicc = "true";
              site.iccs = "开启中";
            }
            else
            {
              site.isicc = "false";
              site.iccs = "未开启";
            }
            BLL.BLLSiteClass.ModifySite(site);
          }
        }
      }
      catch
      {
      }
    }
    /// <summary>
    /// Increments one slot of a stored comma-separated counter list: with "3,0,5" and start 1 it
    /// saves "3,1,5". Nothing happens when getXml returns "", but a start beyond the list, a
    /// non-numeric entry, or a null from an unknown num throws to the caller.
    /// </summary>
    public static void setClick(int num, int start)
    {
      string content = getXml(num);
      if (content != "")
      {
        string[] parts = content.Split(new char[] { ',' });
        int[] counts = stringToInt(parts);
        counts[start]=counts[start]+1;
        content = "";
        for (int i = 0; i < counts.Length; i++)
        {
          content = content + counts[i] + ",";
        }
        // Substring drops the trailing comma that the loop adds after the last count.
        saveXml(num, content.Substring(0, content.Length - 1));
      }
    }
    /// <summary>
    /// Encrypts content and writes it into the element chosen by num (1–8), searched anywhere in
    /// statistical.xml, which is resolved against the process's current directory. Returns null on
    /// success or the exception message, e.g. when the file or element is missing; any other num
    /// saves the file unchanged.
    /// </summary>
    public static string saveXml(int num, string content)
    {
      XmlDocument doc = new XmlDocument();
      try
      {
        doc.Load("statistical.xml");
        XmlNode node=null;
        switch (num)
        {
          case 1:
            node = doc.SelectSingleNode("//click");
            node.InnerText= Common.DESEncrypt.Encrypt(content, "CHANGEME");
            break;
          case 2:
            node = doc.SelectSingleNode("//use");
            node.InnerText = Common.DESEncrypt.Encrypt(content, "CHANGEME");
            break;
          case 3:
            node = doc.SelectSingleNode("//boo");
            node.InnerText = Common.DESEncrypt.Encrypt(content, "CHANGEME");
            break;
          case 4:
            node = doc.SelectSingleNode("//browser");
            node.InnerText = Common.DESEncrypt.Encrypt(content, "CHANGEME");
            break;
          case 5:
            node = doc.SelectSingleNode("//bktname");
            node.InnerText = Common.DESEncrypt.Encrypt(content, "CHANGEME");
            break;
          case 6:
            node = doc.SelectSingleNode("//folder");
            node.InnerText = Common.DESEncrypt.Encrypt(content, "CHANGEME");
            break;
          case 7:
            node = doc.SelectSingleNode("//day");
            node.InnerText = Common.DESEncrypt.Encrypt(content, "CHANGEME");
            break;
          case 8:
            node = doc.SelectSingleNode("//time");
            node.InnerText = Common.DESEncrypt.Encrypt(content, "CHANGEME");
            break;

        }
        doc.Save("statistical.xml");
        return null;
      }
      catch (Exception err)
      {
        return err.Message;
      }
    }
    /// <summary>
    /// Parses each element with Int32.Parse, so an empty or non-numeric entry throws
    /// FormatException.
    /// </summary>
    public static int[] stringToInt(string[] arrs)
    {
      int[] Result = new int[arrs.Length];
      for (int i = 0; i < arrs.Length; i++)
      {
        Result[i] = Int32.Parse(arrs[i]);
      }
      return Result;
    }
    /// <summary>
    /// Reverses saveXml: nums 1–8 decrypt the matching child of the statistical root, and 9 returns
    /// the detail text without decryption. A missing root, or any exception such as a missing file
    /// or child, yields "", but an unknown num returns null.
    /// </summary>
    public static string getXml(int num)
    {
      string file = "statistical.xml";
      
      XmlDocument xmlDoc = new XmlDocument();
      try
      {
        xmlDoc.Load(file);
        XmlNode root = xmlDoc.SelectSingleNode("//statistical");
      
        if (root != null)
        {
          string str = null;
          switch (num)
          {
            case 1:
              str= Common.DESEncrypt.Decrypt(root.SelectSingleNode("click").InnerText, "CHANGEME");
              break;
            case 2:
              str= Common.DESEncrypt.Decrypt(root.SelectSingleNode("use").InnerText, "CHANGEME");
              break;
            case 3:
              str= Common.DESEncrypt.Decrypt(root.SelectSingleNode("boo").InnerText, "CHANGEME");
              break;
            case 4:
              str= Common.DESEncrypt.Decrypt(root.SelectSingleNode("browser").InnerText, "CHANGEME");
              break;
            case 5:
              str= Common.DESEncrypt.Decrypt(root.SelectSingleNode("bktname").InnerText, "CHANGEME");
              break;
            case 6:
              str=Common.DESEncrypt.Decrypt(root.SelectSingleNode("folder").InnerText,"CHANGEME");
              break;
            case 7:
              str= Common.DESEncrypt.Decrypt(root.SelectSingleNode("day").InnerText, "CHANGEME");
              break;
            case 8:
              str=Common.DESEncrypt.Decrypt(root.SelectSingleNode("time").InnerText, "CHANGEME");
              break;
            case 9:
              str= root.SelectSingleNode("detail").InnerText;
              break;
          }
          return str;
        }
      }
      catch
      {
      }
      return "";
    }
    /// <summary>
    /// Starts acceleration for a site path. It counts the use (slot 8 of list 2), launches
    /// setIISRedirect unless one is already running, marks the sites on and, if the service is not
    /// stopped, sends custom command 130. Returns "1|..." or "0|" plus the error; setClick runs
    /// outside the try, so its exceptions reach the caller.
    /// </summary>
    public static string startsubservice(string path)
    {
      setClick(2, 8);
      if (!runiisredirect)
      {
        runiisredirect = true;
        //IIS支持rewrite
        Thread myThread = new Thread(new ParameterizedThreadStart(setIISRedirect));
        myThread.Start(System.AppDomain.CurrentDomain.BaseDirectory);
      }
      try
      {
        setSiteConfig(path, 1);
        using (ServiceController control = new ServiceController("PriletoImageService"))
        {
          if (!control.Status.Equals(ServiceControllerStatus.Stopped))
          {
            // ExecuteCommand accepts custom codes 128–255, which are delivered to the service's
            // OnCustomCommand.
            control.ExecuteCommand(130);
          }
          control.Close();
          control.Dispose();
        }
        return "1|正在玩命加速中...";
      }
      catch (Exception err)
      {
        Common.PublicClass.log(err + "," + err.StackTrace);
        return string.Format("0|{0}", err.Message);
      }
    }

    /// <summary>
    /// Removes all .imgacc and .htaccess files under path and its subfolders, marks the sites off
    /// and sends custom command 140. Each batch first switches drive using the first two
    /// characters, e.g. "D:\web\a" gives "D:", since cd alone does not change drives. DEL /S
    /// recurses, /F includes read-only files, /Q skips prompts and /A matches any attributes. The
    /// command is sent even when the service is stopped; then ExecuteCommand throws and a "0|"
    /// result is returned.
    /// </summary>
    public static string stopsubservice(string path)
    {
      string[] cmds = { path.Substring(0, 2), "cd \"" + path + "\"", "DEL .imgacc /F /S /Q /A" };
      PublicClass.Cmd(cmds);
      string[] cmds1 = { path.Substring(0, 2), "cd \"" + path + "\"", "DEL .htaccess /F /S /Q /A" };
      PublicClass.Cmd(cmds1);
      try
      {
        setSiteConfig(path, 0);

        using (ServiceController control = new ServiceController("PriletoImageService"))
        {
          control.ExecuteCommand(140);
          control.Close();
          control.Dispose();
        }
        return "1|已停止加速";
      }
      catch (Exception err)
      {
        Common.PublicClass.log(err + "," + err.StackTrace);
        return string.Format("0|{0}", err.Message);
      }
    }
  }
    /// <summary>
    /// installutil discovers this installer through RunInstaller(true); it registers the service
    /// under the name the methods above control, running as LocalSystem with automatic start.
    /// </summary>
    [RunInstaller(true)]
    public class ProjectInstaller : Installer
    {
        private IContainer components = null;
        public ServiceInstaller install_service;
        public ServiceProcessInstaller service_process_install;

        public ProjectInstaller()
        {
            this.InitializeComponent();
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && (this.components != null))
            {
                this.components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Builds the process and service installers; the process installer sits in Installers
        /// beside the service installer because it supplies the account the service runs under.
        /// </summary>
        private void InitializeComponent()
        {
            this.service_process_install = new ServiceProcessInstaller();
            this.install_service = new ServiceInstaller();
            this.service_process_install.Account = ServiceAccount.LocalSystem;
            this.service_process_install.Password = null;
            this.service_process_install.Username = null;
            this.install_service.Description = "图片云加速";
            this.install_service.DisplayName = "图片云加速";
            this.install_service.ServiceName = "PriletoImageService";
            this.install_service.StartType = ServiceStartMode.Automatic;
            this.Installers.AddRange(new Installer[] { this.service_process_install, this.install_service });
        }
    }
}
