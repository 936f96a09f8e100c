/*
 * Carries an informational message along with how to present it: a title, an owner window, an icon
 * and a Silent flag. Code that throws it fills these in through the constructors or properties.
 * Whoever catches it calls ShowSimpleMessagebox, which shows the message in a box with a single OK
 * button unless Silent is set. Because it derives from WarningException, handlers for that type
 * also catch it.
 */
namespace SolriNix.WPF.Controls
{
  using System;
  using System.ComponentModel;
  using System.Runtime.Serialization;
  using System.Windows;

  using JetBrains.Annotations;

  public class PureInformativeException : WarningException
  {
    /// <summary>
    /// Constructs an instance of <b>PureInformativeException</b>.
    /// </summary>
    public PureInformativeException(string message, string title, Window owner, MessageBoxImage image)
      : this(message)
    {
      // The message has already been set through the one-argument constructor, so only the
      // presentation values are stored here.
      Title = title;
      Owner = owner;
      Image = image;
    }

    /// <summary>
    /// Constructs an instance of <b>PureInformativeException</b>.
    /// </summary>
    public PureInformativeException(string message, string title, Window owner)
      : this(message, title, owner, MessageBoxImage.Asterisk)
    {
    }

    /// <summary>
    /// Initializes a new instance of the <see cref="PureInformativeException" /> class.
    /// </summary>
    public PureInformativeException()
    {
    }

    /// <summary>
    /// Initializes a new instance of the <see cref="PureInformativeException" /> class with a specified error message.
    /// </summary>
    /// <param name="message">Die Fehlermeldung, die den Grund für die Ausnahme angibt.</param>
    public PureInformativeException(string message)
      : base(message)
    {
    }

    /// <summary>
    /// Initializes a new instance of the <see cref="PureInformativeException" /> class with a specified error message and a reference to the inner exception that is the cause of this exception.
    /// </summary>
    /// <param name="message">Die Fehlermeldung, die den Grund für die Ausnahme angibt.</param>
    /// <param name="innerException">Die Ausnahme, die die aktuelle Ausnahme verursacht hat. Wenn der <paramref name="innerException"/>-Parameter nicht null ist, wird die aktuelle Ausnahme in einem catch-Block ausgelöst, der die innere Ausnahme behandelt.</param>
    public PureInformativeException(string message, Exception innerException)
      : base(message, innerException)
    {
    }

    /// <summary>
    /// Initializes a new instance of the <see cref="PureInformativeException" /> class with serialized data.
    /// </summary>
    /// <param name="info">Das <see cref="T:System.Runtime.Serialization.SerializationInfo"/>, das die serialisierten Objektdaten zu der ausgelösten Ausnahme enthält.</param>
    /// <param name="context">Das <see cref="T:System.Runtime.Serialization.StreamingContext"/>, das den Kontext der Quelle oder des Ziels für die serialisierten Daten enthält.</param>
    /// <exception cref="T:System.ArgumentNullException">Der <paramref name="info"/>-Parameter ist null.</exception>
    /// <exception cref="T:System.Runtime.Serialization.SerializationException">Das im <paramref name="info"/>-Parameter aktuell verwendete Klassenname-Wörterbuch ist null, oder <see cref="P:System.Exception.HResult"/> ist null.</exception>
    /// <filterpriority>2</filterpriority>
    protected PureInformativeException(SerializationInfo info, StreamingContext context)
      : base(info, context)
    {
    }

    /// <summary>
    /// When null, the chosen owner window's title becomes the caption, or none without an owner.
    /// </summary>
    public string Title
    {
      get;
      set;
    }

    /// <summary>
    /// Fallback owner used when ShowSimpleMessagebox gets no forced owner.
    /// </summary>
    public Window Owner
    {
      get;
      set;
    }

    /// <summary>
    /// Constructors that take no icon leave this at the enum's default value, while the
    /// three-argument constructor uses Asterisk.
    /// </summary>
    public MessageBoxImage Image
    {
      get;
      set;
    }

    /// <summary>
    /// When true, ShowSimpleMessagebox shows nothing; no constructor sets it, so a thrower must set
    /// it explicitly.
    /// </summary>
    public bool Silent
    {
      get;
      set;
    }

    /// <summary>
    /// Fordert die Anwendung auf, die <see cref="Message"/> in einer Meldungsbox darzustellen.
    /// </summary>
    public void ShowSimpleMessagebox()
    {
      // Passes null so the owner comes from Owner or from the application's main window.
      ShowSimpleMessagebox(null);
    }

    public void ShowSimpleMessagebox([CanBeNull] Window forceOwner)
    {
      // Checked first, so a silent exception returns without looking up any window.
      if (Silent)
      {
        return;
      }

      // The owner is chosen in order: the forced owner, then Owner, then the application's main
      // window.
      var owner = forceOwner ?? Owner ?? Application.Current.MainWindow;
      // The box offers only OK and its result is discarded.
      if (owner == null)
      {
        MessageBox.Show(this.Message, (Title ?? string.Empty), MessageBoxButton.OK, Image);
        return;
      }

      MessageBox.Show(owner, this.Message, (Title ?? owner.Title), MessageBoxButton.OK, Image);
    }
  }
}
