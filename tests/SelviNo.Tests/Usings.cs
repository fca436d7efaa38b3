// src/Data names these WPF namespaces without using them; empty ones let it compile off Windows.
namespace System.Windows { }
namespace System.Windows.Controls { }
