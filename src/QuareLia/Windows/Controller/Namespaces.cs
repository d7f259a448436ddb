// Namespaces the first commit imports but declares nothing in.
namespace QuareLia.Cloud { }
namespace QuareLia.Windows.Availability { }
namespace QuareLia.Windows.Privacy { }
