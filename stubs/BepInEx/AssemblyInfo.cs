// Stand-in detail: the config-sync stand-in reads and writes setting values through the loader's own text form.
using System.Runtime.CompilerServices;

[assembly: InternalsVisibleTo("ConditionalConfigSync")]
