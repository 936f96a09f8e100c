/*
 * Exposes the text of a wrapped PasswordBox as a bindable Password dependency property. Two
 * handlers keep the two in step: the box's PasswordChanged writes into Password, and Password's
 * change callback writes into the box. The isChanging flag and the detached handler stop each
 * update from echoing back to where it came from.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Windows;
using System.Windows.Controls;

namespace SolriNix.WPF.Controls
{
   /// <summary>
   ///    This decorator class wraps a <see cref="PasswordBox"/> in a way that enables WPF
   ///    data binding to the plain text of its password via the <see cref="Password"/>
   ///    property.
   /// 
   ///    Changes made in the wrapped PasswordBox are written to the Password property, and
   ///    a value set through the Password property is passed on to the wrapped PasswordBox.
   /// 
   ///    Use the <see cref="Decorator.Child"/> property to access the wrapped PasswordBox element.
   /// </summary>
   ///
   /// <remarks>
   ///    Usage in XAML:
   ///    <code>
   ///       <local:BindablePasswordBox 
   ///          x:Name="NewPassword"
   ///          ToolTip="Enter password"
   ///          MinWidth="70"
   ///          HorizontalAlignment="Left"
   ///          Password="{Binding NewPassword, Mode=OneWayToSource, UpdateSourceTrigger=PropertyChanged}"
   ///          />
   ///    </code>
   /// </remarks>
   ///
   public sealed class BindablePasswordBox : Decorator
   {
      public static readonly DependencyProperty PasswordProperty;
      /// <summary>
      /// One delegate instance is kept, so the same handler is subscribed in the constructor and
      /// detached and reattached in OnPasswordPropertyChanged.
      /// </summary>
      private readonly RoutedEventHandler passwordChangedHandler;
      /// <summary>
      /// True only while OnPasswordChanged copies the box's text into Password, so the property
      /// callback does not write that same text back into the box.
      /// </summary>
      private bool isChanging;

      /// <summary>
      ///    The initialize constructor set-ups all necessary links. It creates the wrapped
      ///    PasswordBox using the default C'tor and listens to its password changes. Via the
      ///    Child you can access things like Margin, Padding, etc. of the PasswordBox.
      /// </summary>
      [SuppressMessage("Microsoft.Usage", "CA2214:DoNotCallOverridableMethodsInConstructors")]
      public BindablePasswordBox()
      {
         passwordChangedHandler = OnPasswordChanged;
         // ReSharper disable once DoNotCallOverridableMethodsInConstructor
         Child = new PasswordBox();
         var passwordBox = (PasswordBox) Child;
         passwordBox.PasswordChanged += passwordChangedHandler;
      }

      static BindablePasswordBox()
      {
         // Defaults to the empty string and binds two-way unless a binding says otherwise.
         PasswordProperty = DependencyProperty.Register("Password", typeof(string),
                                                        typeof(BindablePasswordBox), new FrameworkPropertyMetadata(String.Empty, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault, OnPasswordPropertyChanged));
      }

      /// <summary>
      ///    The Password property mirrors the password of the wrapped PasswordBox and can be
      ///    bound two way.
      /// </summary>
      ///
      /// <remarks>
      ///    BindsTwoWayByDefault is intentionally used because we want to implement the binding
      ///    via a "UpdateSourceTrigger=PropertyChanged" markup extension.
      /// </remarks>
      /// 
      public string Password
      {
         get { return GetValue(PasswordProperty) as string; }
         [SuppressMessage("ReSharper", "UnusedMember.Local")]
         set { SetValue(PasswordProperty, value); }
      }

      private static void OnPasswordPropertyChanged(DependencyObject d, DependencyPropertyChangedEventArgs eventArgs)
      {
         var passwordBox = (BindablePasswordBox) d;
         var realPasswordBox = (PasswordBox) passwordBox.Child;
         // The change came from the box itself, so the box already holds this text.
         if (passwordBox.isChanging)
            return;
         // The handler is detached while the box is set, so this assignment raises no
         // PasswordChanged that would write back into Password; a null value becomes the empty
         // string.
         realPasswordBox.PasswordChanged -= passwordBox.passwordChangedHandler;
         realPasswordBox.Password = eventArgs.NewValue != null ? eventArgs.NewValue.ToString() : String.Empty;
         realPasswordBox.PasswordChanged += passwordBox.passwordChangedHandler;
      }

      private void OnPasswordChanged(object sender, RoutedEventArgs eventArgs)
      {
         var passwordBoxEx = (PasswordBox) sender;
         // The flag is raised around the assignment, so OnPasswordPropertyChanged sees that the
         // change came from the box and returns early.
         isChanging = true;
         Password = passwordBoxEx.Password;
         isChanging = false;
      }
   }
}
