// The Domain rules are internal where nothing outside the add-in needs them; the tests reach them directly.
[assembly: System.Runtime.CompilerServices.InternalsVisibleTo("Brimeto.Tests")]
