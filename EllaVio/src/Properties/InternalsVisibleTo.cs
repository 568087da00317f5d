[assembly: System.Runtime.CompilerServices.InternalsVisibleTo("EllaVio.Tests")]
