/*
 * Loads the application's JSON settings from one file chosen at construction, lets callers read
 * typed sections or single keys, and writes a section back. The constructor makes sure the
 * per-user folder exists and seeds the user file from the copy beside the executable on a first
 * run. It then picks the user file, else the system file, else the local one. Save rewrites that
 * same file, and because the file is loaded with reloadOnChange, later reads see the saved values
 * once the change is picked up.
 */
using System;
using System.IO;
using Microsoft.Extensions.Configuration;
using Newtonsoft.Json;

namespace DrareTia.Services;

public class ConfigurationService
{
    private readonly IConfiguration _configuration;
    private readonly string _configPath;
    
    public ConfigurationService()
    {
        // Priority order:
        // 1. User config: ~/.config/fenrario-interactive-board/appsettings.json
        // 2. System config: /etc/fenrario-interactive-board/appsettings.json
        // 3. Local config: next to executable (for debugging)
        
        var userConfigPath = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.UserProfile),
            ".config",
            "fenrario-interactive-board",
            "appsettings.json");
        
        var systemConfigPath = "/etc/fenrario-interactive-board/appsettings.json";
        var localConfigPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "appsettings.json");
        
        // Ensure user config directory exists
        var userConfigDir = Path.GetDirectoryName(userConfigPath);
        if (!Directory.Exists(userConfigDir))
        {
            Directory.CreateDirectory(userConfigDir!);
            Console.WriteLine($"[CONFIG] Created user config directory: {userConfigDir}");
        }
        
        // If user config doesn't exist, copy from local
        if (!File.Exists(userConfigPath))
        {
            // The copy happens only when the user file is missing and a local file exists, so an
            // existing user file is left untouched.
            if (File.Exists(localConfigPath))
            {
                // Copy local config to user config (first run in debug mode)
                File.Copy(localConfigPath, userConfigPath);
                Console.WriteLine($"[CONFIG] Copied default config to user config: {userConfigPath}");
            }
        }
        
        // Determine which config to load (priority: user > system > local)
        _configPath = File.Exists(userConfigPath) ? userConfigPath 
            : File.Exists(systemConfigPath) ? systemConfigPath 
            : localConfigPath;
        
        Console.WriteLine($"[CONFIG] Using config file: {_configPath}");
        
        // If no candidate exists, _configPath falls back to the local path, and with optional set
        // to false, Build throws instead of starting with empty settings.
        var builder = new ConfigurationBuilder()
            .SetBasePath(AppDomain.CurrentDomain.BaseDirectory)
            .AddJsonFile(_configPath, optional: false, reloadOnChange: true);

        _configuration = builder.Build();
    }

    public T GetSection<T>(string sectionName) where T : new()
    {
        var section = _configuration.GetSection(sectionName);
        // Bind sets only members whose keys appear in the section, so absent keys keep the values
        // from new T() and a missing section yields a default object.
        var config = new T();
        section.Bind(config);
        return config;
    }

    public string Get(string key)
    {
        // Nested keys use the colon form "Section:Key"; a missing key gives an empty string rather
        // than null.
        return _configuration[key] ?? string.Empty;
    }

    public void Save<T>(string sectionName, T value)
    {
        try
        {
            Console.WriteLine($"[CONFIG] Saving section '{sectionName}' to: {_configPath}");
            
            // Read entire JSON file
            var jsonContent = File.ReadAllText(_configPath);
            // The whole file is reparsed so other sections are written back unchanged; if the file
            // holds only null, nothing is written and no success is logged.
            var jsonObj = JsonConvert.DeserializeObject<dynamic>(jsonContent);
            
            // Update just the requested section
            if (jsonObj != null)
            {
                // The named section is replaced as a whole, so keys in the old section that value
                // lacks are dropped.
                jsonObj[sectionName] = Newtonsoft.Json.Linq.JToken.FromObject(value);
                
                // Save entire file with proper formatting
                var formattedJson = JsonConvert.SerializeObject(jsonObj, Newtonsoft.Json.Formatting.Indented);
                File.WriteAllText(_configPath, formattedJson);
                
                Console.WriteLine($"[CONFIG] ✓ Section '{sectionName}' saved successfully");
            }
        }
        catch (Exception ex)
        {
            Console.WriteLine($"[CONFIG] ✗ Error saving section '{sectionName}': {ex.Message}");
            // Read, parse or write failures are logged and then rethrown, so callers still see the
            // exception.
            throw;
        }
    }
}
