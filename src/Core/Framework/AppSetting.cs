/*
 * Reads settings from one configuration root, built once per process from appsettings.json in the
 * program's base folder. Every getter reads that root, so a SetValue is seen by each later read in
 * the process.
 */
using System;
using System.Collections.Generic;
using Microsoft.Extensions.Configuration;

namespace Core.Framework
{
    /// <summary>
    /// 配置读取: appsettings.json beside the program; SetValue overrides a value in memory only.
    /// </summary>
    public static class AppSetting
    {
        /// <summary>
        /// The true makes the file optional: without it, every key reads as missing rather than
        /// startup failing.
        /// </summary>
        private static readonly IConfigurationRoot configuration = new ConfigurationBuilder()
            .SetBasePath(AppContext.BaseDirectory)
            .AddJsonFile("appsettings.json", true)
            .Build();

        public static void SetValue(string key, string value)
        {
            configuration[key] = value;
        }

        public static string GetValue(string key)
        {
            return configuration[key];
        }

        /// <summary>
        /// Throws when the key is missing or its value won't convert to T.
        /// </summary>
        public static T GetValue<T>(string key)
        {
            // Checked first because configuration.GetValue<T> gives default(T) for a missing key,
            // e.g. 0 for int, where this method throws.
            if (!IsExist(key))
            {
                throw new KeyNotFoundException(key);
            }
            return configuration.GetValue<T>(key);
        }

        public static bool IsExist(string key)
        {
            return configuration.GetSection(key).Exists();
        }

        public static string GetConnectionString(string name)
        {
            return configuration.GetConnectionString(name);
        }

        public static string[] GetArray(string key)
        {
            // A missing section gives an empty array, never null.
            return configuration.GetSection(key).Get<string[]>() ?? new string[0];
        }

        public static bool GetValueOfBool(string key)
        {
            // Unlike GetValue<T>, a missing key gives false here.
            return configuration.GetValue<bool>(key);
        }

        public static void Bind(string key, object instance)
        {
            configuration.GetSection(key).Bind(instance);
        }
    }
}
