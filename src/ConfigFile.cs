/*
 * Parses INI-style text into a two-level dictionary of section name to key/value pairs, offers
 * typed reads of single values and of indexed arrays, and writes the dictionary back out. Keys
 * that appear before any [section] header go into a section named by the empty string, which every
 * constructor creates. Values are stored decoded: on read, each !number% sequence becomes the
 * character with that code, and on save ToCodeString escapes characters again, so special
 * characters survive a save and reload. Mapping and ToString bind sections to the public nested
 * types of a class and keys to their public static properties.
 */
using System;
using System.IO;
using System.Text;
using System.Collections.Generic;
using System.Reflection;

namespace eventlogsrv_common
{
    /// <summary>
    /// ini配置文件帮助类
    /// </summary>
    public class ConfigFile
    {
        /// <summary>
        /// 加密/解密方式
        /// </summary>
        public enum EncodeMode
        {
            /// <summary>
            /// 不加密/解密
            /// </summary>
            None,
            /// <summary>
            /// 对所有字符加密/解密
            /// </summary>
            All,
            /// <summary>
            /// 对特殊字符加密/解密
            /// </summary>
            SpecialChar
        }

        /// <summary>
        /// 特殊字符集合
        /// </summary>
        public static List<char> SpecialCharacters = new List<char> { '[', ']', '=', '#', ';', '%', '!' };

        /// <summary>
        /// 内容
        /// </summary>
        public Dictionary<string, Dictionary<string, string>> Context
        {
            // The outer key is the section name and the inner key is the key name. Values hold
            // decoded text, and only the constructors replace the whole dictionary.
            get;
            private set;
        }


        /// <summary>
        /// 编码
        /// </summary>
        public Encoding Encoding
        {
            get;
            set;
        }

        /// <summary>
        /// 按索引访问
        /// </summary>
        /// <param name="section"></param>
        /// <returns></returns>
        public Dictionary<string, string> this[string section]
        {
            get
            {
                // Throws KeyNotFoundException for an unknown section. GetValue checks
                // ContainsSection first, and GetKeyValues returns null instead of throwing.
                return Context[section];
            }
        }

        /// <summary>
        /// 节名集合
        /// </summary>
        public string[] SectionNames
        {
            get
            {
                // Returns a copy of the names, including the empty-named section, so changing
                // Context while looping over the result does not break the loop.
                Dictionary<string, Dictionary<string, string>>.KeyCollection keys = Context.Keys;
                List<string> names = new List<string>();
                foreach (string key in keys)
                {
                    names.Add(key);
                }
                return names.ToArray();
            }
        }

        /// <summary>
        /// 包含节
        /// </summary>
        /// <param name="section"></param>
        /// <returns></returns>
        public bool ContainsSection(string section)
        {
            return Context.ContainsKey(section);
        }

        /// <summary>
        /// 当前节
        /// </summary>
        private string currentSection = "";

        /// <summary>
        /// 构造配置文件对象
        /// </summary>
        /// <param name="filePath">文件路径</param>
        /// <param name="encoding">编码</param>
        public ConfigFile(string filePath, Encoding encoding)
        {
            // Opens the file for reading, parses it and closes it. Initialize swaps a null
            // encoding for UTF-8.
            Encoding = encoding;
            Stream stream = File.OpenRead(filePath);
            Initialize(stream);
            stream.Close();
        }

        /// <summary>
        /// 构造配置文件对象
        /// </summary>
        /// <param name="filePath">文件路径</param>
        public ConfigFile(string filePath)
            : this(filePath, Encoding.UTF8)
        {
        }

        /// <summary>
        /// 构造配置文件对象
        /// </summary>
        /// <param name="stream">输入流</param>
        /// <param name="encoding">编码</param>
        public ConfigFile(Stream stream, Encoding encoding)
        {
            // Initialize disposes its StreamReader, which also closes the caller's stream, so the
            // stream cannot be reused after construction.
            Encoding = encoding;
            Initialize(stream);
        }

        /// <summary>
        /// 构造配置文件对象
        /// </summary>
        /// <param name="stream">输入流</param>
        public ConfigFile(Stream stream)
            : this(stream, Encoding.UTF8)
        {
        }

        /// <summary>
        /// 初始化配置
        /// </summary>
        /// <param name="stream">输入流</param>
        private void Initialize(Stream stream)
        {
            // A null encoding passed to a stream or file constructor becomes UTF-8 here.
            if (Encoding == null)
            {
                Encoding = Encoding.UTF8;
            }
            // The empty-named section collects key lines that come before the first header.
            // currentSection is still "" at this point, because the constructors call Initialize
            // once per instance.
            Context = new Dictionary<string, Dictionary<string, string>>();
            Context.Add(currentSection, new Dictionary<string, string>());

            using (StreamReader reader = new StreamReader(stream, Encoding))
            {
                string line = null;
                while ((line = reader.ReadLine()) != null)
                {
                    // A header needs the trimmed line to start with '[' and a ']' after the first
                    // '['. For "[Port]", start is 0 and end is 5, which gives the name "Port". The
                    // name is not trimmed, and text after ']' is ignored.
                    int start = line.IndexOf("[");
                    int end = line.IndexOf("]");
                    // Only lines whose trimmed text starts with '#' are skipped as comments. A
                    // line starting with ';' that contains '=' is still read as a key.
                    if (!line.Trim().StartsWith("#"))
                    {
                        if (start > -1 && end > start && line.Trim().StartsWith("["))
                        {
                            currentSection = line.Substring(start + 1, end - start - 1);
                            // A repeated header reopens the existing section, so its keys merge
                            // with the earlier ones.
                            if (!Context.ContainsKey(currentSection))
                            {
                                Context.Add(currentSection, new Dictionary<string, string>());
                            }

                        }
                        else if (line.IndexOf("=") > -1)
                        {
                            // Splitting on every '=' and rejoining the tail keeps '=' inside
                            // values, so "url=a=b" gives the key "url" and the value "a=b".
                            string[] items = line.Split('=');
                            string key;
                            string value;
                            if (items.Length == 0)
                            {
                                key = "";
                                value = "";
                            }
                            else if (items.Length == 1)
                            {
                                key = items[0].Trim();
                                value = "";
                            }
                            else
                            {
                                key = items[0].Trim();
                                value = "";
                                for (int i = 1; i < items.Length; i++)
                                {
                                    value += items[i];
                                    if (i < items.Length - 1)
                                    {
                                        value += "=";
                                    }
                                }
                                // Text after the first ';' is dropped as an inline comment, then
                                // the value is trimmed, so "Http_Port = 8080 ; web" yields "8080".
                                // This happens before escape decoding, so an escaped ';' written
                                // as !59% survives.
                                value = value.Split(';')[0].Trim();
                            }

                            // Decoding runs only when both markers occur. The walk copies
                            // characters and replaces each !digits% group with the char of that
                            // code, so "a!61%b" becomes "a=b".
                            if (value.Contains("!") && value.Contains("%"))
                            {
                                StringBuilder valueBuilder = new StringBuilder();
                                int i = 0;
                                while (i < value.Length)
                                {
                                    if (value[i].Equals('!'))
                                    {
                                        int start_index = i + 1;
                                        // IndexOf starts at i, so it finds the first '%' after
                                        // this '!'. When none follows it returns -1, which fails
                                        // the check below, and the '!' is copied as it is.
                                        int end_index = value.IndexOf('%', i);
                                        if (end_index > start_index)
                                        {
                                            string codeString = value.Substring(start_index, end_index - start_index);
                                            int code = 0;
                                            // A non-numeric group such as "!x%" is not decoded:
                                            // only the '!' is copied, and the walk goes on with
                                            // the next character.
                                            if (int.TryParse(codeString, out code))
                                            {
                                                // Skips the '!', the digits and the '%'. For "!61%"
                                                // that is 2 + 2 = 4 characters.
                                                i += codeString.Length + 2;
                                                valueBuilder.Append((char)code);
                                            }
                                            else
                                            {
                                                valueBuilder.Append(value[i]);
                                                i++;
                                            }
                                        }
                                        else
                                        {
                                            valueBuilder.Append(value[i]);
                                            i++;
                                        }
                                    }
                                    else
                                    {
                                        valueBuilder.Append(value[i]);
                                        i++;
                                    }
                                }

                                value = valueBuilder.ToString();
                            }

                            // Assigning through the indexer lets a repeated key in the same
                            // section replace the earlier value.
                            Context[currentSection][key] = value;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// 构造空配置文件对象
        /// </summary>
        public ConfigFile()
        {
            // Starts with only the empty-named section, as Initialize does, so SetValue and Save
            // work without a source file.
            Context = new Dictionary<string, Dictionary<string, string>>();
            Context.Add(currentSection, new Dictionary<string, string>());
            Encoding = Encoding.UTF8;
        }

        /// <summary>
        /// 根据类型和关键字获取值
        /// </summary>
        /// <param name="type">类型</param>
        /// <param name="section">节名</param>
        /// <param name="key">关键字</param>
        /// <returns></returns>
        public object GetValue(Type type, string section, string key)
        {
            object value = null;
            // A missing section or key yields the type's zero value, false or null. A present
            // value that does not parse lets Parse throw FormatException or OverflowException to
            // the caller. A type not listed below returns null.
            bool hasKey = ContainsSection(section) && this[section].ContainsKey(key);
            if (type.Equals(typeof(sbyte)))
            {
                if (hasKey)
                {
                    value = SByte.Parse(this[section][key]);
                }
                else
                {
                    value = (sbyte)0;
                }
            }
            else if (type.Equals(typeof(short)))
            {
                if (hasKey)
                {
                    value = short.Parse(this[section][key]);
                }
                else
                {
                    value = (short)0;
                }
            }
            else if (type.Equals(typeof(int)))
            {
                if (hasKey)
                {
                    value = int.Parse(this[section][key]);
                }
                else
                {
                    value = 0;
                }
            }
            else if (type.Equals(typeof(long)))
            {
                if (hasKey)
                {
                    value = long.Parse(this[section][key]);
                }
                else
                {
                    value = 0L;
                }
            }
            else if (type.Equals(typeof(float)))
            {
                // float and double Parse use the current culture, so a value such as "0.5" depends
                // on the machine's decimal separator.
                if (hasKey)
                {
                    value = float.Parse(this[section][key]);
                }
                else
                {
                    value = 0F;
                }
            }
            else if (type.Equals(typeof(double)))
            {
                if (hasKey)
                {
                    value = double.Parse(this[section][key]);
                }
                else
                {
                    value = 0d;
                }
            }
            else if (type.Equals(typeof(byte)))
            {
                if (hasKey)
                {
                    value = byte.Parse(this[section][key]);
                }
                else
                {
                    value = (byte)0;
                }
            }
            else if (type.Equals(typeof(ushort)))
            {
                if (hasKey)
                {
                    value = ushort.Parse(this[section][key]);
                }
                else
                {
                    value = (ushort)0;
                }
            }
            else if (type.Equals(typeof(uint)))
            {
                if (hasKey)
                {
                    value = uint.Parse(this[section][key]);
                }
                else
                {
                    value = 0u;
                }
            }
            else if (type.Equals(typeof(ulong)))
            {
                if (hasKey)
                {
                    value = ulong.Parse(this[section][key]);
                }
                else
                {
                    value = 0ul;
                }
            }
            else if (type.Equals(typeof(string)))
            {
                if (hasKey)
                {
                    value = this[section][key];
                }
                else
                {
                    value = null;
                }
            }
            else if (type.Equals(typeof(bool)))
            {
                if (hasKey)
                {
                    value = bool.Parse(this[section][key]);
                }
                else
                {
                    value = false;
                }
            }
            else if (type.IsEnum)
            {
                if (hasKey)
                {
                    // Enum names are matched ignoring case in this overload.
                    value = Enum.Parse(type, this[section][key], true);
                }
                else
                {
                    // An enum with no key gives a boxed int 0, not a value of the enum type.
                    value = 0;
                }
            }
            return value;
        }

        /// <summary>
        /// 根据关键字获取值
        /// </summary>
        /// <typeparam name="T">值类型</typeparam>
        /// <param name="section">节名</param>
        /// <param name="key">关键字</param>
        /// <returns></returns>
        public T GetValue<T>(string section, string key)
        {
            object value = null;
            // Follows the same rules as GetValue(Type, ...), except that enum parsing below is
            // case-sensitive.
            bool hasKey = ContainsSection(section) && this[section].ContainsKey(key);
            Type type = typeof(T);
            if (type.Equals(typeof(sbyte)))
            {
                if (hasKey)
                {
                    value = SByte.Parse(this[section][key]);
                }
                else
                {
                    value = (sbyte)0;
                }
            }
            else if (type.Equals(typeof(short)))
            {
                if (hasKey)
                {
                    value = short.Parse(this[section][key]);
                }
                else
                {
                    value = (short)0;
                }
            }
            else if (type.Equals(typeof(int)))
            {
                if (hasKey)
                {
                    value = int.Parse(this[section][key]);
                }
                else
                {
                    value = 0;
                }
            }
            else if (type.Equals(typeof(long)))
            {
                if (hasKey)
                {
                    value = long.Parse(this[section][key]);
                }
                else
                {
                    value = 0L;
                }
            }
            else if (type.Equals(typeof(float)))
            {
                if (hasKey)
                {
                    value = float.Parse(this[section][key]);
                }
                else
                {
                    value = 0F;
                }
            }
            else if (type.Equals(typeof(double)))
            {
                if (hasKey)
                {
                    value = double.Parse(this[section][key]);
                }
                else
                {
                    value = 0d;
                }
            }
            else if (type.Equals(typeof(byte)))
            {
                if (hasKey)
                {
                    value = byte.Parse(this[section][key]);
                }
                else
                {
                    value = (byte)0;
                }
            }
            else if (type.Equals(typeof(ushort)))
            {
                if (hasKey)
                {
                    value = ushort.Parse(this[section][key]);
                }
                else
                {
                    value = (ushort)0;
                }
            }
            else if (type.Equals(typeof(uint)))
            {
                if (hasKey)
                {
                    value = uint.Parse(this[section][key]);
                }
                else
                {
                    value = 0u;
                }
            }
            else if (type.Equals(typeof(ulong)))
            {
                if (hasKey)
                {
                    value = ulong.Parse(this[section][key]);
                }
                else
                {
                    value = 0UL;
                }
            }
            else if (type.Equals(typeof(string)))
            {
                if (hasKey)
                {
                    value = this[section][key];
                }
                else
                {
                    value = null;
                }
            }
            else if (type.Equals(typeof(bool)))
            {
                if (hasKey)
                {
                    value = bool.Parse(this[section][key]);
                }
                else
                {
                    value = false;
                }
            }
            else if (type.IsEnum)
            {
                if (hasKey)
                {
                    // Case-sensitive, so "info" does not match a member named Info here.
                    value = Enum.Parse(type, this[section][key]);
                }
                else
                {
                    value = 0;
                }
            }
            // An unsupported T leaves value null and returns default(T); otherwise the boxed
            // result is unboxed to T. For example, GetValue<int>("Port", "Http_Port") gives 0 when
            // the key is absent.
            return value == null ? default(T) : (T)value;
        }

        /// <summary>
        /// 根据关键字获取数组数据
        /// </summary>
        /// <param name="section">节名</param>
        /// <param name="keyHeader">关键字头</param>
        /// <returns></returns>
        public string[] GetValueArray(string section, string keyHeader)
        {
            // Reads keys named header(0), header(1) and so on, and stops at the first missing
            // index. With Ip(0), Ip(1) and Ip(3) present, only two values come back. A missing
            // section gives an empty array.
            List<string> buffer = new List<string>();
            if (ContainsSection(section))
            {
                int index = 0;
                while (true)
                {
                    // The index is written in decimal without padding, so the key after Ip(9) is
                    // Ip(10).
                    string key = keyHeader + "(" + index + ")";
                    if (!this[section].ContainsKey(key))
                        break;
                    buffer.Add(this[section][key]);
                    index++;
                }
            }
            return buffer.ToArray();
        }

        /// <summary>
        /// 根据关键字获取数组数据
        /// </summary>
        /// <typeparam name="T">值类型</typeparam>
        /// <param name="section">节名</param>
        /// <param name="keyHeader">关键字头</param>
        /// <returns></returns>
        public T[] GetValueArray<T>(string section, string keyHeader)
        {
            List<T> buffer = new List<T>();
            if (ContainsSection(section))
            {
                int index = 0;
                while (true)
                {
                    string key = keyHeader + "(" + index + ")";
                    if (!this[section].ContainsKey(key))
                        break;
                    // Each element goes through GetValue<T>, so one unparsable element throws and
                    // no array is returned.
                    buffer.Add(GetValue<T>(section, key));
                    index++;
                }
            }
            return buffer.ToArray();
        }

        /// <summary>
        /// 根据关键字获取数组数据
        /// </summary>
        /// <param name="valueType">值类型</param>
        /// <param name="section">节名</param>
        /// <param name="keyHeader">关键字头</param>
        /// <returns></returns>
        public Array GetValueArray(Type valueType, string section, string keyHeader)
        {
            List<object> buffer = new List<object>();
            if (ContainsSection(section))
            {
                int index = 0;
                while (true)
                {
                    string key = keyHeader + "(" + index + ")";
                    if (!this[section].ContainsKey(key))
                        break;
                    buffer.Add(GetValue(valueType, section, key));
                    index++;
                }
            }
            // Builds an array of the requested element type rather than object[], and copies each
            // boxed element into it, so Mapping can assign it straight to an array property.
            Array array = Array.CreateInstance(valueType, buffer.Count);
            for (int i = 0, length = array.GetLength(0); i < length; i++)
            {
                array.SetValue(buffer[i], i);
            }
            return array;
        }

        /// <summary>
        /// 获取节内关键字集合
        /// </summary>
        /// <param name="section"></param>
        /// <returns></returns>
        public Dictionary<string, string> GetKeyValues(string section)
        {
            // Returns the live inner dictionary, so changes to it change this ConfigFile. An
            // unknown section gives null rather than an exception.
            if (!Context.ContainsKey(section))
            {
                return null;
            }
            return Context[section];
        }

        /// <summary>
        /// 设置值
        /// </summary>
        /// <param name="section">节名</param>
        /// <param name="key">关键字</param>
        /// <param name="value">值</param>
        public void SetValue(string section, string key, string value)
        {
            // Creates the section on demand. The value is stored as given and escaped only when
            // the file is saved.
            if (!Context.ContainsKey(section))
            {
                Context.Add(section, new Dictionary<string, string>());
            }
            if (!Context[section].ContainsKey(key))
            {
                Context[section].Add(key, value);
            }
            else
            {
                Context[section][key] = value;
            }
        }

        /// <summary>
        /// 保存配置文件
        /// </summary>
        /// <param name="stream">输出流</param>
        /// <param name="mode">编码模式</param>
        public void Save(Stream stream, EncodeMode mode = EncodeMode.SpecialChar)
        {
            if (Context == null)
            {
                return;
            }
            // With no encoding set, Save writes with Encoding.Default, while Initialize falls back
            // to UTF-8 for reading.
            if (Encoding == null)
            {
                Encoding = Encoding.Default;
            }
            // Disposing the writer also closes the stream, so the caller's stream is closed when
            // Save returns.
            using (StreamWriter writer = new StreamWriter(stream, Encoding))
            {
                foreach (var section in Context)
                {
                    // The empty-named section is written without a header, so its keys reload into
                    // that section only if they come out before any header line. Comments from the
                    // file that was read are not kept.
                    if (!string.IsNullOrEmpty(section.Key))
                    {
                        writer.WriteLine("[" + section.Key + "]");
                    }
                    foreach (var field in section.Value)
                    {
                        string value = field.Value;
                        // Only values are escaped; keys are written as they are.
                        value = ToCodeString(value, mode);
                        writer.WriteLine(field.Key + "=" + value);
                    }
                }
                writer.Flush();
            }
        }

        /// <summary>
        /// Escapes a character as '!', its decimal UTF-16 code and '%', the form Initialize
        /// decodes. With SpecialChar, "a=b;c" becomes "a!61%b!59%c"; with All every character is
        /// escaped; None returns the input unchanged.
        /// </summary>
        public static string ToCodeString(string str, EncodeMode mode = EncodeMode.SpecialChar)
        {
            if (mode == EncodeMode.None)
            {
                return str;
            }

            StringBuilder builder = new StringBuilder();
            for (int i = 0; i < str.Length; i++)
            {
                char c = str[i];
                if (mode == EncodeMode.All)
                {
                    builder.Append("!" + (int)c + "%");
                }
                else if (mode == EncodeMode.SpecialChar)
                {
                    // SpecialCharacters holds the characters the parser treats as syntax: brackets
                    // for headers, '=' for keys, '#' and ';' for comments, and '!' and '%' for
                    // escapes. The list is public and static, so changing it changes every
                    // instance.
                    if (SpecialCharacters.Contains(c))
                    {
                        builder.Append("!" + (int)c + "%");
                    }
                    else
                    {
                        builder.Append(c);
                    }
                }
            }
            return builder.ToString();
        }

        /// <summary>
        /// 保存配置文件
        /// </summary>
        /// <param name="filePath">输出文件</param>
        /// <param name="mode">编码模式</param>
        public void Save(string filePath, EncodeMode mode = EncodeMode.SpecialChar)
        {
            // FileMode.Create truncates an existing file, so the whole file is replaced by the
            // current Context.
            Stream stream = File.Open(filePath, FileMode.Create);
            Save(stream, mode);
            stream.Close();
        }

        /// <summary>
        /// 添加配置内容
        /// </summary>
        /// <param name="extIniFile">对象</param>
        public void Add(ConfigFile extIniFile)
        {
            // Merges every section of the other file into this one through SetValue, replacing
            // values for keys both files share. The other file is not changed.
            string[] sectionNames = extIniFile.SectionNames;
            foreach (string sectionName in sectionNames)
            {
                Dictionary<string, string> properties = extIniFile[sectionName];
                Add(sectionName, properties);
            }
        }

        /// <summary>
        /// 添加配置内容
        /// </summary>
        /// <param name="section">节名</param>
        /// <param name="properties">关键字集合</param>
        public void Add(string section, Dictionary<string, string> properties)
        {
            // An empty properties dictionary adds nothing, not even the section name, because
            // SetValue creates sections only per key.
            foreach (var item in properties)
            {
                SetValue(section, item.Key, item.Value);
            }
        }

        /// <summary>
        /// 类型映射
        /// </summary>
        /// <param name="type"></param>
        public void Mapping(Type type)
        {
            // Each public nested type names a section and each of its public static properties
            // names a key. For a nested type Port with a static int Http_Port, that property
            // receives the Http_Port value from [Port]. Array properties read indexed keys, and
            // absent keys assign defaults that overwrite earlier values.
            Type[] nestedTypes = type.GetNestedTypes();
            foreach (Type nestedType in nestedTypes)
            {
                string sectionName = nestedType.Name;
                PropertyInfo[] properties = nestedType.GetProperties(BindingFlags.Static | BindingFlags.Public);
                foreach (var property in properties)
                {
                    string name = property.Name;
                    Type propertyType = property.PropertyType;
                    object value = null;
                    if (propertyType.IsArray)
                    {
                        value = GetValueArray(propertyType.GetElementType(), sectionName, name);
                    }
                    else
                    {
                        value = GetValue(propertyType, sectionName, name);
                    }
                    // The properties are static, so no target object is passed.
                    property.SetValue(null, value, null);
                }
            }
        }

        /// <summary>
        /// 转为字符串
        /// </summary>
        /// <param name="type">类型</param>
        /// <returns></returns>
        public static string ToString(Type type)
        {
            // Builds INI text in the opposite direction to Mapping, from the properties' current
            // values. Values are written unescaped, arrays become name(0)=..., name(1)=..., a null
            // array writes no lines, and Context is not used.
            Type[] nestedTypes = type.GetNestedTypes();
            StringBuilder builder = new StringBuilder();
            foreach (Type nestedType in nestedTypes)
            {
                string sectionName = nestedType.Name;
                PropertyInfo[] properties = nestedType.GetProperties(BindingFlags.Static | BindingFlags.Public);
                builder.AppendLine("[" + sectionName + "]");
                foreach (var property in properties)
                {
                    string name = property.Name;
                    Type propertyType = property.PropertyType;
                    if (propertyType.IsArray)
                    {
                        Array array = (Array)property.GetValue(null, null);
                        for (int i = 0, length = array == null ? 0 : array.GetLength(0); i < length; i++)
                        {
                            builder.AppendLine(name + "(" + i + ")" + "=" + array.GetValue(i));
                        }
                    }
                    else
                    {
                        builder.AppendLine(name + "=" + property.GetValue(null, null));
                    }
                }
            }
            return builder.ToString();
        }
    }
}
