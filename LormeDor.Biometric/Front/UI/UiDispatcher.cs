using System;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Threading;

namespace LormeDor.Front.UI
{
    /// <summary>
    /// Выполнение кода в потоке интерфейса (Dispatcher приложения WPF, если он есть, иначе в текущем потоке)
    /// </summary>
    public static class UiDispatcher
    {
        public static void DispatcherCallback(Action action)
        {
            var dispatcher = OtherUiThreadDispatcher();
            if (dispatcher == null)
                action();
            else
                Invoke(dispatcher, action);
        }

        public static T DispatcherCallback<T>(Func<T> func)
        {
            var dispatcher = OtherUiThreadDispatcher();
            return dispatcher == null ? func() : Invoke(dispatcher, func);
        }

        /// <summary>
        /// Dispatcher приложения, если вызов идёт не из его потока; null, если приложения WPF нет
        /// (в том числе когда среда выполнения без WPF, например Mono, не может загрузить его сборки)
        /// </summary>
        private static object OtherUiThreadDispatcher()
        {
            try
            {
                return ApplicationDispatcher();
            }
            catch (Exception ex) when (ex is System.IO.FileNotFoundException || ex is TypeLoadException)
            {
                return null;
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private static object ApplicationDispatcher()
        {
            var dispatcher = Application.Current?.Dispatcher;
            return dispatcher == null || dispatcher.CheckAccess() ? null : dispatcher;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private static void Invoke(object dispatcher, Action action) => ((Dispatcher)dispatcher).Invoke(action);

        [MethodImpl(MethodImplOptions.NoInlining)]
        private static T Invoke<T>(object dispatcher, Func<T> func) => ((Dispatcher)dispatcher).Invoke(func);
    }
}
