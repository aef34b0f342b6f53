/*
 * Keeps one login token per uid in a file under a hidden folder in the user's Personal folder, and
 * also offers DES-to-hex and RSA-to-Base64 string encryption. GetToken and SetToken each run on a
 * background task, turn the trimmed uid into a folder name with LimitFileName, and make calls for
 * the same uid wait on each other through a named Mutex from GetMutex. Both build the same two
 * keys from macCode, a wrapped string and a copy with swapped characters, so GetToken must be
 * given the macCode that SetToken used. Any exception inside those tasks gives an empty string or
 * false instead of propagating.
 */
using NortaRix.Lib.WPF.Helpers;
using System;
using System.IO;
using System.Linq;
using System.Security.AccessControl;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace RenmeNo.Helpers
{
    internal static class AutoLoginHelper
    {
        /// <summary>
        /// Set once by the static constructor; every token path is m_RootDir, then the cleaned uid
        /// folder, then ~logintoken.data.
        /// </summary>
        private static string m_RootDir;

        static AutoLoginHelper()
        {
            // SpecialFolderOption.Create makes GetFolderPath create the Personal folder if it is
            // missing; the relative part is joined beneath it.
            var tmp_RootDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Personal, Environment.SpecialFolderOption.Create), "peldaro\\~private\\nortarix");
            if (!Directory.Exists(tmp_RootDir))
            {
                Directory.CreateDirectory(tmp_RootDir);
            }
            m_RootDir = tmp_RootDir;
            // This targets the parent of m_RootDir, not m_RootDir itself, and SetAttributes
            // replaces that folder's attributes with Hidden alone.
            File.SetAttributes(Path.GetDirectoryName(tmp_RootDir), FileAttributes.Hidden);
        }

        /// <summary>
        /// 交换
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="collection"></param>
        /// <param name="index1"></param>
        /// <param name="index2"></param>
        private static void Swap<T>(T[] collection, int index1, int index2)
        {
            // Equal or negative indices make Swap do nothing; an index past the end still throws
            // IndexOutOfRangeException, which the callers' catch blocks turn into a failed result.
            if (index1 == index2) return;
            if (index1 < 0) return;
            if (index2 < 0) return;
            var tmp_Value = collection[index2];
            collection[index2] = collection[index1];
            collection[index1] = tmp_Value;
        }
        /// <summary>
        /// 限制文件名
        /// </summary>
        /// <param name="fileName"></param>
        /// <returns></returns>
        private static string LimitFileName(string fileName)
        {
            // Truncation happens before replacement, and every replacement is one character, so
            // the result is never longer than 150 characters.
            var tmp_Limit = 150;
            if (fileName.Length > tmp_Limit)
            {
                fileName = fileName.Substring(0, tmp_Limit);
            }
            var tmp_FileNameLength = fileName?.Length ?? 0;
            var tmp_InvalidFileNameChars = Path.GetInvalidFileNameChars();
            var tmp_Sb = new StringBuilder(tmp_FileNameLength);
            for (int i = 0; i < tmp_FileNameLength; i++)
            {
                // Characters the platform allows pass through unchanged; each invalid one maps to
                // a look-alike, so "a/b?c" becomes "a!b？c", and any other invalid character, such
                // as a control character, becomes '_'.
                if (!tmp_InvalidFileNameChars.Contains(fileName[i]))
                {
                    tmp_Sb.Append(fileName[i]);
                    continue;
                }
                switch (fileName[i])
                {
                    case '/':
                        tmp_Sb.Append('!');
                        continue;
                    case '?':
                        tmp_Sb.Append('？');
                        continue;
                    case ':':
                        tmp_Sb.Append('：');
                        continue;
                    case '\\':
                        tmp_Sb.Append('、');
                        continue;
                    case '<':
                        tmp_Sb.Append('《');
                        continue;
                    case '>':
                        tmp_Sb.Append('》');
                        continue;
                    case '*':
                        tmp_Sb.Append('^');
                        continue;
                    case '|':
                        tmp_Sb.Append('#');
                        continue;
                    case '"':
                        tmp_Sb.Append('“');
                        continue;
                    default:
                        tmp_Sb.Append("_");
                        continue;
                }
            }
            return tmp_Sb.ToString();
        }
        /// <summary>
        /// 获取一个<see cref="Mutex"/>
        /// </summary>
        /// <param name="name"></param>
        /// <returns></returns>
        private static Mutex GetMutex(string name)
        {
            // Because the mutex is named, GetToken and SetToken calls for the same uid wait on
            // each other even across processes; the prefix keeps these names apart from other
            // named mutexes.
            name = "autologin" + name;
            var tmp_Result = Mutex.TryOpenExisting(name, out var tmp_Mutex);
            // An existing mutex is reused; otherwise one is created without initial ownership, so
            // ownership is taken only by the later WaitOne.
            return tmp_Result ? tmp_Mutex : new Mutex(false, name);
        }
        /// <summary>
        /// 释放<see cref="Mutex"/>
        /// </summary>
        /// <param name="mutex"></param>
        private static void ReleaseMutex(Mutex mutex)
        {
            try
            {
                // Mutex.ReleaseMutex throws when the calling thread does not own the mutex; that
                // exception is swallowed, so release is best effort.
                mutex?.ReleaseMutex();
            }
            catch { }
        }

        /// <summary>
        /// 令牌文件是否存在
        /// </summary>
        /// <param name="uid"></param>
        /// <returns></returns>
        internal static bool IsTokenFileExists(string uid)
        {
            // Uses the same trimming and LimitFileName cleaning as GetToken and SetToken, so all
            // three resolve the same path for a uid; no mutex is taken here.
            if (string.IsNullOrWhiteSpace(uid)) return false;
            uid = LimitFileName(uid.Trim());
            var tmp_DestPath = Path.Combine(m_RootDir, uid, "~logintoken.data");
            return File.Exists(tmp_DestPath);
        }
        /// <summary>
        /// Mac代码URL加密
        /// </summary>
        /// <param name="input"></param>
        /// <returns></returns>
        internal static string MacCodeUrlEncrypt(string input)
        {
            using var tmp_Des = new DESCryptoServiceProvider();
            var tmp_Buffer = Encoding.Default.GetBytes(input);
            tmp_Des.Key = Encoding.ASCII.GetBytes("KEY_HERE");
            tmp_Des.IV = Encoding.ASCII.GetBytes("IV__HERE");
            using var tmp_Ms = new MemoryStream();
            using var tmp_CryptoStream = new CryptoStream(tmp_Ms, tmp_Des.CreateEncryptor(), CryptoStreamMode.Write);
            tmp_CryptoStream.Write(tmp_Buffer, 0, tmp_Buffer.Length);
            // FlushFinalBlock writes the padded last block before the stream is read; DES pads to
            // 8-byte blocks, so a 5-byte input gives 8 bytes.
            tmp_CryptoStream.FlushFinalBlock();
            // BitConverter.ToString gives uppercase hex pairs joined by dashes, such as "0A-1B";
            // removing the dashes yields "0A1B", so the output has 16 hex characters per block.
            return BitConverter.ToString(tmp_Ms.ToArray()).Replace("-", "");
        }
        /// <summary>
        /// RSA加密
        /// </summary>
        /// <param name="content"></param>
        /// <param name="key"></param>
        /// <returns></returns>
        internal static string RSAEncrypt(string content, string key)
        {
            using var tmp_RSA = new RSACryptoServiceProvider();
            // key must be an RSA key in the XML form read by FromXmlString; only its public part
            // is needed to encrypt.
            tmp_RSA.FromXmlString(key);
            // false selects PKCS#1 v1.5 padding; content whose UTF-8 bytes exceed the padding
            // limit for the key size makes Encrypt throw, and the ciphertext is returned as
            // Base64.
            return Convert.ToBase64String(tmp_RSA.Encrypt(Encoding.UTF8.GetBytes(content), false));
        }

        /// <summary>
        /// 获取令牌
        /// </summary>
        /// <param name="uid"></param>
        /// <param name="macCode"></param>
        /// <returns></returns>
        internal static Task<string> GetToken(string uid, string macCode) => string.IsNullOrWhiteSpace(uid) || string.IsNullOrWhiteSpace(macCode) ? Task.FromResult<string>("") : Task<string>.Factory.StartNew(() =>
        {
            // A blank uid or macCode returns an already completed empty string without starting a
            // task. tmp_Mutex is declared outside the try so the catch can still try to release
            // it.
            Mutex tmp_Mutex = null;
            try
            {
                uid = LimitFileName(uid.Trim());
                var tmp_DestPath = Path.Combine(m_RootDir, uid, "~logintoken.data");
                using (tmp_Mutex = GetMutex(uid))
                {
                    // Waits up to 5000 ms for the per-uid mutex; the return value is not checked,
                    // so work goes on after the wait either way.
                    tmp_Mutex.WaitOne(5000);
                    if (!File.Exists(tmp_DestPath))
                    {
                        // A missing token file gives the same empty result that callers get on any
                        // failure.
                        return "";
                    }
                    // The wrapped macCode is the inner key and must match the wrapping in SetToken
                    // exactly.
                    macCode = "PRE_" + macCode + "_SUFFIX";
                    var tmp_Chars = macCode.ToCharArray();
                    // Swaps the pairs (6,7), (8,9), (10,11) and (12,13) of the wrapped string, so
                    // macCode "ABCDEFGHIJ" wraps to "PRE_ABCDEFGHIJ_SUFFIX" and becomes
                    // "PRE_ABDCFEHGJI_SUFFIX". A macCode shorter than three characters leaves
                    // index 13 out of range, so the catch returns an empty result.
                    for (int i = 6; i <= 12; i += 2)
                    {
                        Swap(tmp_Chars, i, i + 1);
                    }
                    string tmp_Result;
                    // FileShare.None gives this stream exclusive access to the file, and
                    // FileOptions.Encrypted asks the file system to encrypt it.
                    using (var tmp_FS = new FileStream(tmp_DestPath, FileMode.Open, FileAccess.ReadWrite, FileShare.None, 2048, FileOptions.Encrypted))
                    {
                        // Reading reverses SetToken's layers: the file is read with the swapped
                        // key, trimmed, and then decrypted again with the wrapped macCode.
                        var tmp_Token = LibHelper.AESDecryptFile(tmp_FS, new string(tmp_Chars))?.Trim();
                        tmp_Result = LibHelper.AESDecrypt(tmp_Token ?? string.Empty, macCode);
                    }
                    ReleaseMutex(tmp_Mutex);
                    return tmp_Result;
                }
            }
            catch (Exception)
            {
                // Any exception from path handling, the swap, file access or decryption ends here
                // with an empty string.
                ReleaseMutex(tmp_Mutex);
                return "";
            }
        });
        /// <summary>
        /// 设置令牌
        /// </summary>
        /// <param name="uid"></param>
        /// <param name="token"></param>
        /// <param name="macCode"></param>
        /// <returns></returns>
        internal static Task<bool> SetToken(string uid, string token, string macCode)
        {
            // Trimming first means a whitespace-only token counts as blank, so the method returns
            // a completed false without writing anything.
            token = token?.Trim();
            return string.IsNullOrWhiteSpace(uid) || string.IsNullOrWhiteSpace(token) || string.IsNullOrWhiteSpace(macCode) ? Task.FromResult(false) : Task<bool>.Factory.StartNew(() =>
            {
                Mutex tmp_Mutex = null;
                try
                {
                    uid = LimitFileName(uid.Trim());
                    var tmp_DestDir = Path.Combine(m_RootDir, uid);
                    if (!Directory.Exists(tmp_DestDir))
                    {
                        // The per-uid folder is created here on first write; GetToken never
                        // creates it.
                        Directory.CreateDirectory(tmp_DestDir);
                    }
                    var tmp_DestPath = Path.Combine(tmp_DestDir, "~logintoken.data");
                    using (tmp_Mutex = GetMutex(uid))
                    {
                        tmp_Mutex.WaitOne(5000);
                        // Builds the same two keys as GetToken; any change here must be mirrored
                        // there.
                        macCode = "PRE_" + macCode + "_SUFFIX";
                        var tmp_Chars = macCode.ToCharArray();
                        for (int i = 6; i <= 12; i += 2)
                        {
                            Swap(tmp_Chars, i, i + 1);
                        }
                        // FileMode.Create replaces any previous token file, so each uid keeps only
                        // the latest token.
                        using (var tmp_FS = new FileStream(tmp_DestPath, FileMode.Create, FileAccess.ReadWrite, FileShare.None, 2048, FileOptions.Encrypted))
                        {
                            // The token is first encrypted with the wrapped macCode, and that
                            // result is written to the file with the swapped key.
                            LibHelper.AESEncryptFile(tmp_FS, LibHelper.AESEncrypt(token, macCode), new string(tmp_Chars));
                        }
                        ReleaseMutex(tmp_Mutex);
                        return true;
                    }
                }
                catch (Exception)
                {
                    // Any exception becomes false instead of reaching the awaiting caller.
                    ReleaseMutex(tmp_Mutex);
                    return false;
                }
            });
        }
    }
}
