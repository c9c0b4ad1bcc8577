// Namespaces that PagerRxProcessor and ComToP8GR import; their types live in Alarmmonitor.Class.
namespace Alarmmonitor.Class.Admin { }
namespace Alarmmonitor.Class.Helfer { }
namespace Alarmmonitor.Class.MethodExtension { }
namespace Alarmmonitor.Class.BackgroundProcess { }
