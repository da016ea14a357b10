// Stand-in for the WinRT basics that Windows OCR needs (IAsyncOperation, IBuffer and the .NET
// extensions that await them and wrap byte arrays), used on Linux.
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using Windows.Foundation;
using Windows.Storage.Streams;

namespace Windows.Foundation
{
    /// <summary>Ein laufender Vorgang mit Ergebnis; hier nur über GetAwaiter zu erwarten.</summary>
    public interface IAsyncOperation<TResult>
    {
    }

    // Der Vorgang ist hier eine gewöhnliche Task.
    internal sealed class Vorgang<T> : IAsyncOperation<T>
    {
        public readonly Task<T> Aufgabe;
        public Vorgang(Task<T> aufgabe) { Aufgabe = aufgabe; }
    }
}

namespace Windows.Storage.Streams
{
    /// <summary>Ein Block Bytes; hier nur aus AsBuffer.</summary>
    public interface IBuffer
    {
    }

    internal sealed class Puffer : IBuffer
    {
        public readonly byte[] Bytes;
        public Puffer(byte[] bytes) { Bytes = bytes; }
    }
}

namespace System
{
    public static class WindowsRuntimeSystemExtensions
    {
        public static TaskAwaiter<TResult> GetAwaiter<TResult>(this IAsyncOperation<TResult> source)
        {
            return ((Vorgang<TResult>)source).Aufgabe.GetAwaiter();
        }
    }
}

namespace System.Runtime.InteropServices.WindowsRuntime
{
    public static class WindowsRuntimeBufferExtensions
    {
        /// <summary>Wraps the array without copying it.</summary>
        public static IBuffer AsBuffer(this byte[] source)
        {
            return new Puffer(source);
        }
    }
}
