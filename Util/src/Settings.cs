/*
 * Keeps string settings in an in-memory dictionary and saves them to one file as lines of key,
 * delimiter and value, passed through CryptoTools.Crypto's AES string methods. Values are stored
 * as Convert.ToString text, so Get returns strings. Load and Save run under one lock and retry on
 * IOException up to ten times with 200 ms pauses, logging rather than throwing when every attempt
 * fails. Add, Set, Get and the public Table are outside that lock. Set writes the whole file at
 * once unless saveLater is true, which leaves the change for a later Save.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Threading;

namespace Util
{
    public class Settings
    {
        /// <summary>
        /// Load splits each line on this text and takes the first two parts, so a key must not
        /// contain it.
        /// </summary>
        private const string Delimiter = "__del__";

        private string _filePath;

        public Dictionary<string, string> Table = new Dictionary<string, string>();
        /// <summary>
        /// Reusable text buffer for Save, emptied under the lock before each use.
        /// </summary>
        private StringBuilder _content = new StringBuilder(1024);
        
        private readonly object _lockReadWrite = new object();

        public Settings(string filePath)
        {
            this._filePath = filePath;
        }

        /// <summary>
        /// Dictionary.Add throws on a key already present, whereas Set overwrites.
        /// </summary>
        public void Add(string key, object value)
        {
            this.Table.Add(key, Convert.ToString(value));
        }

        /// <summary>
        /// Copies only keys this table lacks, so existing values win over the other table's.
        /// </summary>
        public void AddFrom(Settings settings)
        {
            foreach (var setting in settings.Table)
            {
                if (!Table.ContainsKey(setting.Key)) Table.Add(setting.Key, setting.Value);
            }
        }

        public void Clear()
        {
            Table.Clear();
        }

        /// <summary>
        /// A missing file throws FileNotFoundException at once, without retries. Lines are added on
        /// top of the current Table, so a key already present makes Table.Add throw, and each line
        /// must contain the delimiter or ar[1] throws. Exceptions other than IOException, such as
        /// from decryption, leave the loop and propagate.
        /// </summary>
        public void Load()
        {
            lock (_lockReadWrite)
            {
                if (!File.Exists(_filePath))
                {
                    throw new FileNotFoundException();
                }

                var count = 10;
                while (count > 0)
                {
                    try
                    {
                        var fileContent = File.ReadAllText(_filePath);
                        using (var s = new StringReader(CryptoTools.Crypto.DecryptStringAes(fileContent)))
                        {
                            var line = s.ReadLine();
                            while (line != null)
                            {
                                var ar = line.Split(new[] { Delimiter }, StringSplitOptions.None);

                                this.Table.Add(ar[0], ar[1]);

                                line = s.ReadLine();
                            }
                        }
                        // Success breaks with count above zero, so count reaches 0 only after ten
                        // failed reads, about 2 s of sleeping in all.
                        break;
                    }
                    catch (IOException)
                    {
                        Thread.Sleep(200);
                        --count;
                    }
                }

                if (count == 0)
                {
                    Logger.Write("Settings are not loaded.", false);
                }
            }
        }

        public void Save()
        {
            lock (_lockReadWrite)
            {
                _content.Length = 0;
                // Each pair becomes key, delimiter, value and a newline, the format Load splits
                // back.
                foreach (var pair in this.Table)
                {
                    _content.Append(pair.Key);
                    _content.Append(Delimiter);
                    _content.Append(pair.Value);
                    _content.AppendLine();
                }

                var count = 10;
                while (count > 0)
                {
                    try
                    {
                        File.WriteAllText(_filePath, CryptoTools.Crypto.EncryptStringAes(_content.ToString()));
                        break;
                    }
                    catch (IOException)
                    {
                        Thread.Sleep(200);
                        --count;
                    }
                }

                if (count == 0)
                {
                    Logger.Write("Settings are not saved.", false);
                }
            }

        }

        public string Get(string key, string defaultValue = null)
        {
            string value;
            return !Table.TryGetValue(key, out value) ? defaultValue : value;
        }

        /// <summary>
        /// Set("Port", 8080) stores "8080" and rewrites the file; pass saveLater to batch several
        /// changes into one Save.
        /// </summary>
        public void Set(string key, object value, bool saveLater = false)
        {
            Table[key] = Convert.ToString(value);

            if (!saveLater) Save();
        }
    }
}
