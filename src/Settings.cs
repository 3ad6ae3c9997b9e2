/// <summary>
/// Holds the user's monitoring and alert options as public fields with their starting values, such
/// as volume 80, poll 1, count 5 and opacity 60, with sound, flash, keep and interruption reporting
/// switched on.
/// </summary>
public class Settings
{
  public string Process = fa.gq.A();

  public int Mode;

  public bool Hook;

  public string Audio = fa.gq.A();

  public string WinSound = fa.gq.a();

  public int Volume = 80;

  public int Frequency = 2;

  public int Count = 5;

  public string Color = fa.gq.B();

  public int Opacity = 60;

  public string Url = fa.gq.A();

  public string Body = fa.gq.b();

  public bool Sound = true;

  public bool Flash = true;

  public bool Keep = true;

  public bool Light;

  public bool RunAtSignIn;

  public bool ResumeMonitoring;

  public string HaAutomationId = fa.gq.A();

  public int Poll = 1;

  public bool ReportInterruptions = true;
}
