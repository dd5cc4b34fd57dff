// Stand-in for the maker's framework (Rhea.Common.Authorization.Base): activation, machine identity and the licence store.
using Newtonsoft.Json;

namespace Rhea.Common.Authorization.Base;

public abstract class Activation {
	public abstract Result Active(string activationCode);
	public abstract Result Verify();

	/// <summary>
	/// The maker's licence format is not known here, so no code is ever accepted: this always
	/// returns null, and Active and Verify report failure.
	/// </summary>
	protected static License DecryptLicense(string activationCode, string certification) => null;
}

public static class Hardware {
	/// <summary>This machine's id (systemd/D-Bus machine-id); null when the machine has none.</summary>
	public static string CPU_ID {
		get {
			foreach (var path in new[] { "/etc/machine-id", "/var/lib/dbus/machine-id" })
				if (File.Exists(path))
					return File.ReadAllText(path).Trim();
			return null;
		}
	}
}

/// <summary>
/// Named values under a key, as in the Windows registry. There is no registry here: each key is a
/// JSON file under the application's base directory, Regedit/&lt;base key&gt;/&lt;sub key path&gt;.json.
/// </summary>
public class Regedit {
	public enum BaseKeys { HKEY_LOCAL_MACHINE }

	readonly string file;

	public Regedit(BaseKeys baseKey, string subKey) {
		var parts = subKey.Split('\\', '/', StringSplitOptions.RemoveEmptyEntries);
		file = Path.Combine([AppContext.BaseDirectory, "Regedit", baseKey.ToString(), .. parts]) + ".json";
	}

	/// <summary>The value, or null when it was never written.</summary>
	public string Read(string name) => Load().GetValueOrDefault(name);

	public void Write(string name, string value) {
		var values = Load();
		values[name] = value;
		Directory.CreateDirectory(Path.GetDirectoryName(file));
		File.WriteAllText(file, JsonConvert.SerializeObject(values, Formatting.Indented));
	}

	Dictionary<string, string> Load() => File.Exists(file)
		? JsonConvert.DeserializeObject<Dictionary<string, string>>(File.ReadAllText(file)) ?? new()
		: new();
}
