[assembly: System.Runtime.CompilerServices.InternalsVisibleTo("JalleDex.Tests")]
