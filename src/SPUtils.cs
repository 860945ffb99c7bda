/*
 * Stores, reads and deletes files on a web portal over HTTP, using one set of network credentials
 * taken from the settings. WriteFile first calls MakeFolder, which gets a request digest from the
 * portal's context-info endpoint and then creates each level of the folder path through the REST
 * folders endpoint; only then is the file PUT. ReadFile and DeleteFile address the file directly.
 * CombineUrl builds the addresses for all of them.
 */
using System;
using System.Text;
using System.Net;
using System.IO;
using System.Threading;

namespace GALTARIA
{
  public class SPUtils
  {
    /// <summary>
    /// Created once, when the class is first used, and shared by every request.
    /// </summary>
    private static NetworkCredential credentials = new NetworkCredential(Properties.Settings.Default.FilestreamName,
                                                                 Properties.Settings.Default.FilestreamPassword,
                                                                 Properties.Settings.Default.FilestreamDomain);
    
    /// <summary>
    /// Сохранить файл в папке под именем файла (если папка не существует – создается ее иерархия)
    /// </summary>
    public static void WriteFile(string portalPath, string folder, string fileName, byte[] fileData)
    {
      // A null payload writes nothing and creates no folders.
      if (fileData == null)
        return;
      
      //создаю иерархию папок
      MakeFolder(portalPath, folder);

      var request = (HttpWebRequest)WebRequest.Create(CombineUrl(portalPath, folder, fileName));
      request.Method = "PUT";
      // "Overwrite: F" is the WebDAV header asking the server not to replace an existing file.
      request.Headers.Add("Overwrite", "F");
      request.Headers["X-FORMS_BASED_AUTH_ACCEPTED"] = "f";
      request.UserAgent = "Mozilla/4.0 (compatible; MSIE 6.0; Windows NT 5.1)";
      // The upload waits without any time limit.
      request.Timeout = Timeout.Infinite;
      request.Credentials = credentials;
      using (Stream requestStream = request.GetRequestStream())
      {
        requestStream.Write(fileData, 0, fileData.Length);
      }
      // GetResponse sends the request and throws on an error status.
      request.GetResponse().Close();
    }

    /// <summary>
    /// Создать папки по заданной иерархии
    /// </summary>
    public static void MakeFolder(string portalPath, string folder)
    {
      string digest;
      //получаю маркер безопасности
      var request = (HttpWebRequest)WebRequest.Create(CombineUrl(portalPath, "/_api/contextinfo"));
      request.Method = "POST";
      request.Headers["X-FORMS_BASED_AUTH_ACCEPTED"] = "f";
      request.UserAgent = "Mozilla/4.0 (compatible; MSIE 6.0; Windows NT 5.1)";
      request.Credentials = credentials;
      request.ContentLength = 0;

      using (StreamReader sr = new StreamReader(request.GetResponse().GetResponseStream()))
      {
        // The digest is the text between the first FormDigestValue tags of the response, and it is
        // reused for every folder request below.
        digest = StringBetween(sr.ReadToEnd(), "<d:FormDigestValue>", "</d:FormDigestValue>");
      }

      //разделяю иерархию по каталогам
      var folders = folder.Split(new char[] { '/' });
      // The first segment is taken as already existing, and only deeper levels are created; for
      // example, "Shared/A/B" posts /Shared/A and then /Shared/A/B.
      string url = "/" + folders[0];
      //создаю папки по очереди
      for (int pos = 1; pos < folders.Length; pos++)
      {
        url += "/" + folders[pos];
        request = (HttpWebRequest)WebRequest.Create(CombineUrl(portalPath, "/_api/web/folders"));
        request.Method = "POST";
        request.Accept = "application/json;odata=verbose";
        request.ContentType = "application/json;odata=verbose";
        request.Headers["X-FORMS_BASED_AUTH_ACCEPTED"] = "f";
        request.UserAgent = "Mozilla/4.0 (compatible; MSIE 6.0; Windows NT 5.1)";
        request.Headers.Add("X-RequestDigest", digest);
        request.Timeout = Timeout.Infinite;
        request.Credentials = credentials;
        string data = "{ '__metadata': { 'type': 'SP.Folder' }, 'ServerRelativeUrl': '" + System.Web.HttpUtility.JavaScriptStringEncode(url) + "'}";
        // The length is the UTF-8 byte count, which matches StreamWriter's default UTF-8 encoding,
        // so the declared and sent lengths agree.
        request.ContentLength = Encoding.UTF8.GetByteCount(data);

        using (StreamWriter sw = new StreamWriter(request.GetRequestStream()))
        {
          sw.Write(data);
        }
        // Levels are posted one after another, so a level that fails stops all deeper ones.
        request.GetResponse().Close();
      }
    }

    /// <summary>
    /// Прочитать файл по его адресу относительно портала
    /// </summary>
    public static byte[] ReadFile(string portalPath, string fileUrl)
    {
      using (var client = new WebClient { Credentials = credentials })
      {
        client.Headers["X-FORMS_BASED_AUTH_ACCEPTED"] = "f";
        return client.DownloadData(CombineUrl(portalPath, fileUrl));
      }
    }

    /// <summary>
    /// Удалить файл из каталога
    /// </summary>
    public static void DeleteFile(string portalPath, string folder, string fileName)
    {
      var request = (HttpWebRequest)WebRequest.Create(CombineUrl(portalPath, folder, fileName));
      request.Headers["X-FORMS_BASED_AUTH_ACCEPTED"] = "f";
      request.UserAgent = "Mozilla/4.0 (compatible; MSIE 6.0; Windows NT 5.1)";
      request.Method = "DELETE";
      request.Timeout = Timeout.Infinite;
      request.Credentials = credentials;
      request.GetResponse().Close();
    }

    private static string StringBetween(string str, string from, string to)
    {
      // The first occurrence of each marker is used, and the text strictly between them is
      // returned.
      var pos1 = str.IndexOf(from);
      var pos2 = str.IndexOf(to);
      return str.Substring(pos1 + from.Length, pos2 - pos1 - from.Length);
    }

    /// <summary>
    /// Объединить части url и получит правильный адрес
    /// исключает дублирование /
    /// </summary>
    public static string CombineUrl(string part1, string part2)
    {
      return part1.Trim(new char[] { '/' }) + "/" + part2.Trim(new char[] { '/' });
    }

    /// <summary>
    /// Объединить части url и получит правильный адрес
    /// исключает дублирование /
    /// </summary>
    public static string CombineUrl(string part1, string part2, string part3)
    {
      return part1.Trim(new char[] { '/' }) + "/" + part2.Trim(new char[] { '/' }) + "/" + part3.Trim(new char[] { '/' });
    }
  }
}
