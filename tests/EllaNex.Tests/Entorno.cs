using Xunit;

// Las pruebas comparten los ajustes y la carpeta de datos (HOME de prueba): una detrás de otra.
[assembly: CollectionBehavior(DisableTestParallelization = true)]
