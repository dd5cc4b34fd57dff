// Stand-in for the maker's framework (Rhea.Common): Result, the outcome of an internal operation.
namespace Rhea.Common;

public class Result {
	// Both spellings are used by the code; WARN counts as neither success nor failure.
	public enum Flags { Success, Failed, WARN, SUCCESS = Success, FAIL = Failed }

	public Result() : this(Flags.Success) { }
	public Result(Flags flag, string message = null) {
		Flag = flag;
		Message = message;
	}

	public Flags Flag { get; set; }
	public bool IsSuccessed => Flag == Flags.Success;
	public bool IsFailed => Flag == Flags.Failed;
	public string Message { get; set; }
	public object Data { get; set; }

	Locale localeMsg;
	/// <summary>Setting it also sets Message to the text in the default language.</summary>
	[Newtonsoft.Json.JsonIgnore, System.Text.Json.Serialization.JsonIgnore]
	public Locale LocaleMsg {
		get => localeMsg;
		set { localeMsg = value; Message = value?.Default(); }
	}

	/// <summary>Marks the result failed; the message is the given one, else the exception's.</summary>
	public Result CatchException(Exception ex, string msg) {
		Flag = Flags.Failed;
		Message = msg.IsNullOrEmpty() ? ex?.Message : msg;
		return this;
	}
	public Result CatchException(Exception ex, Locale localeMsg) {
		LocaleMsg = localeMsg;
		return CatchException(ex, Message);
	}
}

public class Result<T> : Result {
	public new T Data {
		get => base.Data is T t ? t : default;
		set => base.Data = value;
	}
}
