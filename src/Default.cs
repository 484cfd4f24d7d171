/*
 * Holds settings for the whole process: file paths under the program's base directory, the
 * extension list that FileWatcher turns into its filter regex, and the cloud credentials read by
 * the CloudUtil calls, which start empty.
 */
using Common;
using DAL;
using Model;
using System;
using Microsoft.Win32;

namespace ImageCloudService
{
    public class Default
    {
        //测试
         public static readonly String HOST = System.Configuration.ConfigurationManager.AppSettings["ImageHost"] ?? "http://imagehost.example";

        //程序目录
        public static readonly String BASEPATH = AppDomain.CurrentDomain.BaseDirectory;

        public static readonly String LOGPATH = BASEPATH + "log";
        public static readonly String DATAPATH = BASEPATH + "data";
        public static readonly String KEYPATH = BASEPATH + "conf.txt";
        public static string ETCS = "bmp|jpeg|png|gif|jpg";
        public static string ACCESSKEY = string.Empty;

        public static string SECRETKEY = string.Empty;
        public static bool is_sync=false;


    }
}
