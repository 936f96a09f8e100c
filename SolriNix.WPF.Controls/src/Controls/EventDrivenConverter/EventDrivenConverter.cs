/*
 * A value converter whose work is done by the handler of its Converting event, typically a method
 * of the code-behind that declares the converter in its XAML. The handler reads Value, Parameter
 * and Direction and sets Result; without a handler, or when it leaves Result alone, the value
 * passes through unchanged.
 */
using System;
using System.Globalization;
using System.Windows.Data;

namespace SolriNix.WPF.Controls.EventDrivenConverter
{
    public enum ConvertDirection
    {
        Forward,
        Backward,
        ToTarget = Forward,
        ToSource = Backward
    }

    public class ConverterEventArgs : EventArgs
    {
        internal ConverterEventArgs(ConvertDirection direction, object value, object parameter)
        {
            Direction = direction;
            Value = value;
            Parameter = parameter;
            Result = value;
        }

        public ConvertDirection Direction { get; }

        public object Value { get; }

        public object Parameter { get; }

        public object Result { get; set; }
    }

    public class EventDrivenConverter : IValueConverter
    {
        public event EventHandler<ConverterEventArgs> Converting;

        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return Raise(new ConverterEventArgs(ConvertDirection.Forward, value, parameter));
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return Raise(new ConverterEventArgs(ConvertDirection.Backward, value, parameter));
        }

        private object Raise(ConverterEventArgs e)
        {
            Converting?.Invoke(this, e);
            return e.Result;
        }
    }
}
