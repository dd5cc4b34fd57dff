// Stand-in for the maker's framework (Rhea.Common.Interface): the shape shared by the background monitors.
namespace Rhea.Common.Interface;

public interface ITigerMonitor {
	string Id { get; set; }
	string Tag { get; set; }
	string Name { get; set; }
	bool IsRunning { get; set; }
	void Start();
	void Stop();
}
