using System;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Xunit;

namespace Textkorrektur.Tests
{
    /// <summary>
    /// Führt Arbeit wie das Programm aus: auf einem STA-Thread mit WinForms-Nachrichtenschleife. Es ist
    /// immer derselbe Thread, denn unter Mono bedient ein zweiter UI-Thread seine Nachrichten nicht.
    /// </summary>
    internal static class Oberflaeche
    {
        private static readonly SynchronizationContext Kontext = Starten();

        private static SynchronizationContext Starten()
        {
            TaskCompletionSource<SynchronizationContext> bereit = new TaskCompletionSource<SynchronizationContext>();
            Thread faden = new Thread(() =>
            {
                SynchronizationContext.SetSynchronizationContext(new WindowsFormsSynchronizationContext());
                bereit.SetResult(SynchronizationContext.Current);
                Application.Run();
            });
            faden.IsBackground = true;
            faden.SetApartmentState(ApartmentState.STA);
            faden.Start();
            return bereit.Task.Result;
        }

        public static T Ausfuehren<T>(Func<Task<T>> arbeit)
        {
            TaskCompletionSource<T> fertig = new TaskCompletionSource<T>();
            Kontext.Post(async _ =>
            {
                try { fertig.SetResult(await arbeit()); }
                catch (Exception e) { fertig.SetException(e); }
            }, null);
            if (!fertig.Task.Wait(60000)) throw new TimeoutException("Die Oberfläche ist hängen geblieben.");
            return fertig.Task.Result;
        }
    }

    /// <summary>Die Tests mit Fenstern laufen nacheinander: sie teilen Anzeige und Zwischenablage.</summary>
    [CollectionDefinition("Oberflaeche", DisableParallelization = true)]
    public class OberflaecheSammlung { }
}
