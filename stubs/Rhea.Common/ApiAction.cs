// Stand-in for the maker's framework (Rhea.Common): ApiAction, the outcome every API call returns.
using Newtonsoft.Json;

namespace Rhea.Common;

public class ApiAction {
	public ApiAction() { }
	public ApiAction(bool isSuccessed) => IsSuccessed = isSuccessed;

	public string ID { get; set; } = Guid.NewGuid().ToString("N");
	public DateTime Timestamp { get; set; } = DateTime.Now;
	public bool IsSuccessed { get; set; } = true;
	public string Message { get; set; }
	public object Data { get; set; }

	Locale localeMsg;
	/// <summary>Setting it also sets Message to the text in the default language.</summary>
	[JsonIgnore, System.Text.Json.Serialization.JsonIgnore]
	public Locale LocaleMsg {
		get => localeMsg;
		set { localeMsg = value; Message = value?.Default(); }
	}

	/// <summary>Marks the action failed; the message is the given one, else the exception's.</summary>
	public ApiAction CatchException(Exception ex, string msg) {
		IsSuccessed = false;
		Message = msg.IsNullOrEmpty() ? ex?.Message : msg;
		return this;
	}
	public ApiAction CatchException(Exception ex, Locale localeMsg) {
		LocaleMsg = localeMsg;
		return CatchException(ex, Message);
	}

	/// <summary>The action as the response sent back: a failure recorded on it is recorded on this action.</summary>
	public ApiAction GetResponse() => this;

	public ActionHistory History() => new() { ID = ID, Timestamp = Timestamp, IsSuccessed = IsSuccessed, Message = Message, Data = Data };
}

/// <summary>Same action with a typed Data; the value is kept in the base's Data.</summary>
public class ApiAction<T> : ApiAction {
	public new T Data {
		get => base.Data is T t ? t : default;
		set => base.Data = value;
	}
}

/// <summary>What an action looked like when it was recorded (a transaction's history log).</summary>
public class ActionHistory {
	public string ID { get; set; }
	public DateTime Timestamp { get; set; }
	public bool IsSuccessed { get; set; }
	public string Message { get; set; }
	public object Data { get; set; }
}
