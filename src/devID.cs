/*
 * Holds one fixed application ID string and returns it unchanged.
 */
namespace TitloviTest

{
  class devID
  {
    private string applicationID = "YOUR_APP_ID";


    public string dohvatiAppID()
    {
      return applicationID;
    }
  }
}
