// Namespaces the first commit imports but declares nothing in.
namespace QuareLia.Cloud { }
namespace QuareLia.Windows.Availability { }
namespace QuareLia.Windows.Privacy { }
namespace QuareLia.Windows.Commands { }
namespace QuareLia.Windows.Finding { }
namespace QuareLia.Windows.Focus { }
namespace QuareLia.Windows.InlineEmoji { }
namespace QuareLia.Windows.Instrumentation { }
namespace QuareLia.Windows.Native { }
namespace QuareLia.Windows.Networking { }
namespace QuareLia.Windows.Services { }
namespace QuareLia.Windows.Snapshots { }
