// FrmSend.xaml.cs, FrmSend.Send.cs and Messaging/FormMessage.xaml.cs import these namespaces. The program holds no type in them and
// the send window uses none; they are declared so that the imports resolve.
namespace Alarmmonitor.Class.GDI { }
namespace Alarmmonitor.Class.IQ { }
namespace Alarmmonitor.Class.SoundSystem { }
namespace Alarmmonitor.Class.Querschlaeger { }
namespace Alarmmonitor.Extern { }
namespace Alarmmonitor.Translations { }
