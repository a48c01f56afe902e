// Stand-in for the servers' configuration (Laravel .env / Nakama config): ports, keys and economy,
// read from the "Backend" section of appsettings.json.
namespace Backend;

public partial class BackendSettings
{
    public int RestPort = 8080;
    public int NakamaPort = 7350;
    public string ServerKey = "defaultkey";
    public string HttpKey = "defaulthttpkey";
    public string SessionKey = "standin-session-key";
    public string GameServerHost = "127.0.0.1";
    public int GameServerPort = 7777;
    public string MatchScene = "Map_2";
    public double MatchJoinTimeoutSeconds = 15;
    public bool DevEndpoints = true;
    public bool GrantsEnabled = false;
    public bool AdsEnabled = true;
    public bool ReturnDevCodes = true;
    public long StartingCoins = 500;
    public long StartingDiamonds = 20;
    public int MatchCoinsMax = 200;
    public int ObjectiveBonusMax = 100;
    public int RiskBonusMax = 150;
    public Dictionary<string, long> Fees = new() { ["1v1"] = 50, ["2v2"] = 50, ["5v5"] = 100, ["FFA"] = 50 };

    /// <summary>Reads appsettings.json beside the assembly (if any) over the defaults.</summary>
    public static BackendSettings Load(IConfiguration config = null)
    {
        if (config == null)
        {
            string file = Path.Combine(AppContext.BaseDirectory, "appsettings.json");
            var builder = new ConfigurationBuilder();
            if (File.Exists(file)) builder.AddJsonFile(file, optional: true);
            config = builder.Build();
        }
        var settings = new BackendSettings();
        IConfigurationSection s = config.GetSection("Backend");
        foreach (var field in typeof(BackendSettings).GetFields())
        {
            if (field.FieldType == typeof(Dictionary<string, long>))
            {
                var map = s.GetSection(field.Name).GetChildren().ToList();
                if (map.Count > 0) field.SetValue(settings, map.ToDictionary(c => c.Key, c => long.Parse(c.Value)));
                continue;
            }
            string value = s[field.Name];
            if (value != null) field.SetValue(settings, Convert.ChangeType(value, field.FieldType, System.Globalization.CultureInfo.InvariantCulture));
        }
        return settings;
    }
}
