/*
 * Serializable settings for one watched site: the bucket name, the site's image root (ImagePath)
 * and a sub-path (wPath). FileWatcher combines the root and the sub-path to get the watched
 * folder.
 */
using System;

namespace ImageCloudService
{
    [Serializable]
    public class ConfEnty
    {
        private string bucketName;
        private string imagePath;
        private string webPath;
        public string BucketName
        {
            get
            {
                return bucketName;
            }
            set
            {
                bucketName = value;
            }
        }
        public string ImagePath
        {
            get
            {
                return imagePath;
            }
            set
            {
                imagePath = value;
            }
        }
        /// <summary>
        /// wPath reads and writes the webPath field.
        /// </summary>
        public string wPath
        {
            get
            {
                return webPath;
            }
            set
            {
                webPath = value;
            }
        }
    }
}
