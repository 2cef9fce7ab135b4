namespace Janus.Persist
{
using System;
using System.Collections;
using System.Collections.Generic;
using global::Crestron.SimplSharp;
using global::Crestron.SimplSharp.CrestronIO;
using Janus.Debug;
using Janus.ThreadSafe;
using Janus.Timer;
using Janus.Utils;
using Newtonsoft.Json.Linq;

/// <summary>
/// DataStore - class to persist data between program runs.
/// Primitive type numeric values (e.g. bool, int, double) are serialized as strings
/// </summary>
public class DataStore : IEnumerable<string>, IDisposable
{
    private static readonly Debug DBG = new Debug(typeof(DataStore).FullName);

    public const string JANUS_PERSIST_PATH = "\\user\\JanusPersist\\";
    public const string JANUS_PERSIST_FILE = "janus_persist.json";
    public static readonly string LAST_UPDATED = "LastUpdated";

    /// <summary>
    /// DataStore watcher event callbacks should use this delegate signature. 
    /// </summary>
    /// <param name="filePath"> The file path for the persistant data being read.
    /// </param>
    public delegate void DataStoreChangedEventHandler(string filePath);

    private delegate T _ParseValue<T>(string s);

    /// <summary>
    /// onDataStoreChanged event is raised for each DataStore whenever its file is changed.
    /// Subscribe to this event to respond to data store updates.
    /// </summary>
    public static event DataStoreChangedEventHandler onDataStoreChanged;

    /// <summary>
    /// onDataStoreReplaced event is raised for each DataStore whenever its file is replaced.
    /// Subscribe to this event to respond to data store updates.
    /// </summary>
    public static event DataStoreChangedEventHandler onDataStoreReplaced;

    private string _persistFile;
    private readonly AsyncTimer _writeTimer = new AsyncTimer("DataStore");
    private readonly TSDictionary<string, string> _values = new TSDictionary<string, string>();
    private LockData _lockData;

    /// <summary>
    /// Dictionary containing the locker object for each of the datastore files.
    /// </summary>
    private class LockData : IDisposable
    {
        private static Dictionary<string, LockData> g_lockers = new Dictionary<string, LockData>();
        private static Locker g_lockersLock = new Locker();

        internal readonly Locker FileLock;
        private string _storeName;
        private int _refCount;

        private LockData(string storeName)
        {
            FileLock = new Locker();
            _storeName = storeName;
        }

        internal static LockData getLockData(string storeName)
        {
            using (g_lockersLock.Acquire())
            {
                LockData lockData;
                if (!g_lockers.TryGetValue(storeName, out lockData))
                {
                    lockData = new LockData(storeName);
                    g_lockers[storeName] = lockData;
                }
                lockData._refCount++;
                return lockData;
            }
        }

        public void Dispose()
        {
            using (g_lockersLock.Acquire())
            {
                if ((--_refCount <= 0) && g_lockers.ContainsKey(_storeName))
                {
                    g_lockers.Remove(_storeName);
                }
            }
        }
    }

    /// <summary>
    /// Class constructor.
    /// </summary>
    /// <param name="databasePath"> The path to database to create or retrieve data from.
    /// </param>
    public DataStore(string databasePath)
    {
        string path = databasePath;
        if (CrestronEnvironment.DevicePlatform == eDevicePlatform.Appliance)
        {
            if ((path.Length == 0) || (path[0] != '\\'))
            {
                path = JANUS_PERSIST_PATH + path;
            }
        }
        else if (CrestronEnvironment.DevicePlatform == eDevicePlatform.Server)
        {
            path = Path.Combine(Directory.GetApplicationRootDirectory(), "user");
            path = Path.Combine(path, "JanusPersist");
            path = Path.Combine(path, databasePath);
        }

        this._persistFile = path + JANUS_PERSIST_FILE;
        this._lockData = LockData.getLockData(this._persistFile);
        this._writeTimer.Callback = _doWrite;
        if (!File.Exists(this._persistFile))
        {
            DBG.d("No persistent file to open");
            return;
        }

        using (this._lockData.FileLock.Acquire())
        {
            using (StreamReader sr = File.OpenText(this._persistFile))
            {
                try
                {
                    JObject jo = JObject.Parse(sr.ReadToEnd());
                    using (this._values.Acquire())
                    {
                        foreach (var kv in jo)
                        {
                            this._values.Add(kv.Key, kv.Value.Value<string>());
                        }
                    }
                }
                catch (Exception e)
                {
                    DBG.e("Failed to read persistent store: " + e);
                }
            }
        }
    }

    /// <summary>
    /// Retrieve the UTC time the datastore file was last updated
    /// </summary>
    /// <returns>The Unix time value (in seconds). If datastore hasn't been updated, 0 is returned.</returns>
    public int LastUpdated()
    {
        int result = 0;
        GetInt(LAST_UPDATED, out result);
        return result;
    }

    /// <summary>
    /// Replace a file with a given byte array
    /// </summary>
    /// <param name="byteArray"> The new file as a byte array.
    /// </param>
    /// <returns>true if successful.</returns>
    public bool ReplaceFile(byte[] byteArray)
    {
        bool result = false;
        try
        {
            DBG.d("Persistent write locking file");
            using (this._lockData.FileLock.Acquire())
            {
                DBG.d("Persistent write overwriting file");
                using (FileStream fs = new FileStream(this._persistFile, FileMode.Create, FileAccess.Write))
                {
                    fs.Write(byteArray, 0, byteArray.Length);
                    result = true;
                }
            }
            DBG.d("Persistent write complete");
            DataStoreChangedEventHandler handler = onDataStoreReplaced;
            if (handler != null)
            {
                handler(this._persistFile);
            }
        }
        catch (Exception e)
        {
            DBG.e("Failed to write persistent data: " + e);
        }
        return result;
    }

    /// <summary>
    /// Get a copy of the data file as a byte array.
    /// </summary>
    /// <returns> A byte array containing the contents of the file.</returns>
    public byte[] GetFile()
    {
        byte[] fileContents = null;
        
        try
        {
            DBG.d("Persistent write locking file");
            using (this._lockData.FileLock.Acquire())
            {
                if (File.Exists(this._persistFile))
                {
                    try
                    {
                        string secondFile = this._persistFile + "_copy";
                        File.Copy(this._persistFile, secondFile, true);

                        FileInfo fileInfo = new FileInfo(secondFile);
                        fileContents = new byte[fileInfo.Length];

                        using (var fs = File.OpenRead(this._persistFile + "_copy"))
                        {
                            fs.Read(fileContents, 0, (int)fs.Length);
                        }
                    }
                    catch (Exception e)
                    {
                        DBG.e("Failed to get file bytes: " + e);
                    }
                    finally
                    {
                        File.Delete(this._persistFile + "_copy");
                    }
                }
                else
                {
                    DBG.d("No persistent file to read");
                }
            }
        }
        catch (Exception e)
        {
            DBG.e("Failed to get file bytes: " + e);
        }

        return fileContents;
    }

    /// <summary>
    /// Dispose of the DataStore class
    /// </summary>
    public void Dispose()
    {
        if (_writeTimer.Running)
        {
            _writeTimer.Stop();
            this._doWrite(this._writeTimer);
            this._writeTimer.Dispose();
        }

        this._lockData.Dispose();
    }

    /// <summary>
    /// DSEnumerator class to enumerate through the data store
    /// </summary>
    public struct DSEnumerator : IEnumerator<string>
    {
        private IEnumerator<string> _reader;
        private string _current;

        /// <summary>
        /// Constructor sets the current position (to be initialized).
        /// </summary>
        /// <param name="values"> The stored values to enumerate.</param>
        internal DSEnumerator(TSDictionary<string, string> values)
        {
            using (var keys = values.Keys) // the enumerator holds the store's lock itself, until disposed
            {
                this._reader = keys.GetEnumerator();
            }
            this._current = null;
        }

        /// <summary>
        /// Retrieve the current value in the DSEnumerator
        /// </summary>
        public string Current { get { return this._current; } }

        /// <summary>
        /// Object version of the current value
        /// </summary>
        object IEnumerator.Current { get { return this._current; } }

        /// <summary>
        /// Dispose of the DSEnumerator.
        /// </summary>
        public void Dispose()
        {
            this._reader.Dispose();
        }

        /// <summary>
        /// MoveNext to the next value if there is one.
        /// </summary>
        public bool MoveNext()
        {
            bool result = this._reader.MoveNext();

            if (result)
            {
                this._current = this._reader.Current;
            }

            return result;
        }

        public void Reset()
        {
            throw new NotImplementedException();
        }        
    }

    /// <summary>
    /// Data store enumerator object is allocated here.
    /// </summary>
    /// <returns> The Enumerator object. </returns>
    public IEnumerator<string> GetEnumerator()
    {
        return new DSEnumerator(this._values);
    }

    IEnumerator IEnumerable.GetEnumerator()
    {
        return GetEnumerator();
    }

    /// <summary>
    /// Clears all the stored data.
    /// </summary>
    /// <returns> True if the data was deleted.</returns>
    public bool DeleteAll()
    {
        bool result = this._values.Count > 0;
        using (this._values.Acquire())
        {
            this._values.Clear();
        }

        if (result)
        {
            this._scheduleWrite();
        }

        return result;
    }

    /// <summary>
    /// Deletes a value in the data store.
    /// </summary>
    /// <param name="name"> The name of the value to delete.</param>
    /// <returns> True if the data was deleted.</returns>
    public bool DeleteValue(string name)
    {
        bool result;
        using (this._values.Acquire())
        {
            result = this._values.ContainsKey(name);
            if (result)
            {
                this._values.Remove(name);
            }
        }

        if (result)
        {
            this._scheduleWrite();                
        }

        return result;
    }

    private bool _getValue<T>(string name, ref T value, _ParseValue<T> parser)
    {
        using (this._values.Acquire())
        {
            if (!this._values.ContainsKey(name))
            {
                return false;
            }

            try
            {
                value = parser(this._values[name]);
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }
    }

    /// <summary>
    /// Gets a bool value stored in the data store.
    /// </summary>
    /// <param name="name"> The name of the data store to return.</param>
    /// <param name="value"> The value of the data to be returned.</param>
    /// <returns> True if the value was successfully retrieved.</returns>
    public bool GetBool(string name, out bool value)
    {
        value = false;
        return this._getValue(name, ref value, bool.Parse);
    }

    /// <summary>
    /// Gets a double value stored in the data store.
    /// </summary>
    /// <param name="name"> The name of the data store to return.</param>
    /// <param name="value"> The value of the data to be returned.</param>
    /// <returns> True if the value was successfully retrieved.</returns>
    public bool GetDouble(string name, out double value)
    {
        value = 0;
        return this._getValue(name, ref value, double.Parse);
    }

    /// <summary>
    /// Gets a integer value stored in the data store.
    /// </summary>
    /// <param name="name"> The name of the data store to return.</param>
    /// <param name="value"> The value of the data to be returned.</param>
    /// <returns> True if the value was successfully retrieved.</returns>
    public bool GetInt(string name, out int value)
    {
        value = 0;
        return this._getValue(name, ref value, int.Parse);
    }

    /// <summary>
    /// Gets a 64 bit value stored in the data store.
    /// </summary>
    /// <param name="name"> The name of the data store to return.</param>
    /// <param name="value"> The value of the data to be returned.</param>
    /// <returns> True if the value was successfully retrieved.</returns>
    public bool GetLong(string name, out long value)
    {
        value = 0;
        return this._getValue(name, ref value, long.Parse);
    }

    private string _nullOp(string s)
    {
        return s;
    }

    /// <summary>
    /// Gets a string value stored in the data store.
    /// </summary>
    /// <param name="name"> The name of the data store to return.</param>
    /// <param name="value"> The value of the data to be returned.</param>
    /// <returns> True if the value was successfully retrieved.</returns>
    public bool GetString(string name, out string value)
    {
        value = null;
        return this._getValue(name, ref value, _nullOp);
    }

    /// <summary>
    /// Gets a unsigned integer value stored in the data store.
    /// </summary>
    /// <param name="name"> The name of the data store to return.</param>
    /// <param name="value"> The value of the data to be returned.</param>
    /// <returns> True if the value was successfully retrieved.</returns>
    public bool GetUInt(string name, out uint value)
    {
        value = 0;
        return this._getValue(name, ref value, uint.Parse);
    }

    /// <summary>
    /// Gets a 64 bit unsigned value stored in the data store.
    /// </summary>
    /// <param name="name"> The name of the data store to return.</param>
    /// <param name="value"> The value of the data to be returned.</param>
    /// <returns> True if the value was successfully retrieved.</returns>
    public bool GetULong(string name, out ulong value)
    {
        value = 0;
        return this._getValue(name, ref value, ulong.Parse);
    }

    private void _setValue<T>(string name, T value)
    {
        this._values[name] = value == null ? null : value.ToString();
        this._values[LAST_UPDATED] = ((int)(DateTime.UtcNow.Subtract(new DateTime(1970, 1, 1)).TotalSeconds)).ToString();
        this._scheduleWrite();
    }

    private void _scheduleWrite()
    {
        if (this._writeTimer.Running)
        {
            DBG.v("Persistent write already scheduled");
        }
        else
        {
            DBG.d("Scheduling persistent write");
            this._writeTimer.Start(2000);
        }
    }

    private void _doWrite(AsyncTimer timer)
    {
        var jo = new JObject();

        DBG.d("Persistent write locking data");
        using (this._values.Acquire())
        {
            foreach (var kv in this._values)
            {
                jo[kv.Key] = kv.Value;
            }
        }

        try
        {
            DBG.d("Persistent write locking file");
            using (this._lockData.FileLock.Acquire())
            {
                using (FileStream _fs = File.Open(this._persistFile, FileMode.Create, FileAccess.Write, FileShare.None))
                {
                    using (var sw = new StreamWriter(_fs))
                    {
                        sw.Write(jo.ToString());
                        sw.Close();
                    }
                    _fs.Close();
                }
            }
            DBG.d("Persistent write complete");
            DataStoreChangedEventHandler handler = onDataStoreChanged;
            if (handler != null)
            {
                handler(this._persistFile);
            }
        }
        catch (Exception e)
        {
            DBG.e("Failed to write persistent data: " + e);
        }
    }

    /// <summary>
    /// Sets a boolean value in the datastore.
    /// </summary>
    /// <param name="name"> The name of the data store item to set.</param>
    /// <param name="value"> The value of the data to be set.</param>
    public void SetBool(string name, bool value)
    {
        this._setValue(name, value);
    }

    /// <summary>
    /// Sets a double value in the datastore.
    /// </summary>
    /// <param name="name"> The name of the data store item to set.</param>
    /// <param name="value"> The value of the data to be set.</param>
    public void SetDouble(string name, double value)
    {
        this._setValue(name, value);
    }

    /// <summary>
    /// Sets a integer value in the datastore.
    /// </summary>
    /// <param name="name"> The name of the data store item to set.</param>
    /// <param name="value"> The value of the data to be set.</param>
    public void SetInt(string name, int value)
    {
        this._setValue(name, value);
    }

    /// <summary>
    /// Sets a 64 integer value in the datastore.
    /// </summary>
    /// <param name="name"> The name of the data store item to set.</param>
    /// <param name="value"> The value of the data to be set.</param>
    public void SetLong(string name, long value)
    {
        this._setValue(name, value);
    }

    /// <summary>
    /// Sets a string value in the datastore.
    /// </summary>
    /// <param name="name"> The name of the data store item to set.</param>
    /// <param name="value"> The value of the data to be set.</param>
    public void SetString(string name, string value)
    {
        this._setValue(name, value);
    }

    /// <summary>
    /// Sets a uint value in the datastore.
    /// </summary>
    /// <param name="name"> The name of the data store item to set.</param>
    /// <param name="value"> The value of the data to be set.</param>
    public void SetUInt(string name, uint value)
    {
        this._setValue(name, value);
    }

    /// <summary>
    /// Sets a 64 bit unsigned integer  value in the datastore.
    /// </summary>
    /// <param name="name"> The name of the data store item to set.</param>
    /// <param name="value"> The value of the data to be set.</param>
    public void SetULong(string name, ulong value)
    {
        this._setValue(name, value);
    }
}
}
