// FormAlarmSimulation.xaml.cs, ScreenItem.cs, FormTrigger.xaml.cs and FormVehicleTableau.xaml.cs import these
// namespaces. The program holds no type in them and those windows use none; they are declared so that the imports resolve.
namespace Alarmmonitor.Class.Helper { }
namespace Alarmmonitor.Resources { }
namespace Alarmmonitor.Form.Form_Job { }
