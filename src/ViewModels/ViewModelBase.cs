using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace SecurityChat.Client.ViewModels
{
    /// <summary>
    /// 客户端 MVVM 视图模型基类。
    /// </summary>
    public abstract class ViewModelBase : INotifyPropertyChanged
    {
        /// <summary>
        /// 属性值变化事件。
        /// </summary>
        public event PropertyChangedEventHandler? PropertyChanged;

        /// <summary>
        /// 更新字段值并通知界面属性变化。
        /// </summary>
        /// <typeparam name="T">字段类型。</typeparam>
        /// <param name="field">当前字段。</param>
        /// <param name="value">新值。</param>
        /// <param name="propertyName">属性名称。</param>
        /// <returns>值发生变化时返回 true，否则返回 false。</returns>
        protected bool SetProperty<T>(ref T field, T value, [CallerMemberName] string? propertyName = null)
        {
            // The default comparer is used, so strings are compared by value and an identical
            // assignment raises no notification.
            if (EqualityComparer<T>.Default.Equals(field, value))
            {
                return false;
            }

            field = value;
            // The field is assigned before the event fires, so handlers reading the property see
            // the new value.
            OnPropertyChanged(propertyName);
            // The return value lets callers raise notifications for dependent properties only on a
            // real change.
            return true;
        }

        /// <summary>
        /// 通知界面指定属性已发生变化。
        /// </summary>
        /// <param name="propertyName">属性名称。</param>
        protected void OnPropertyChanged([CallerMemberName] string? propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
