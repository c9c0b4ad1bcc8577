// Namespaces that AlarmRepository.cs and CallOut.cs import; nothing they use lives there yet.
namespace Alarmmonitor.Utils { }
namespace Alarmmonitor.Class.Other { }
