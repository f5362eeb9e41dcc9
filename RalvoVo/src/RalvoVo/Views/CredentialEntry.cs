/*
 * Holds a username and password pair as two plain auto-implemented string properties.
 */
namespace RalvoVo.Views
{
  public class CredentialEntry : System.ComponentModel.INotifyPropertyChanged
  {
    public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;

    public string Username { get; set; }

    public string Password { get; set; }
  }
}
