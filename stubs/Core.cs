// Stand-in for the platform's Veldabex.Core: Result, the user DTO and the enums that the jobs use.
using System;

namespace Veldabex.Core
{
  public class Result
  {
    protected Result(bool success, string error)
    {
      Success = success;
      Error = error;
    }

    public bool Success { get; private set; }
    public bool Failure { get { return !Success; } }
    public string Error { get; private set; }

    public static Result Ok()
    {
      return new Result(true, null);
    }

    public static Result Fail(string error)
    {
      return new Result(false, error);
    }
  }

  public class Result<T> : Result
  {
    private Result(bool success, string error, T value) : base(success, error)
    {
      Value = value;
    }

    public T Value { get; private set; }

    public static Result<T> Ok(T value)
    {
      return new Result<T>(true, null, value);
    }

    public new static Result<T> Fail(string error)
    {
      return new Result<T>(false, error, default(T));
    }
  }
}

namespace Veldabex.Core.DTO
{
  public class UserBasicDetails
  {
    public int? UserId { get; set; }
    public int LanguageId { get; set; }
    public string FirstName { get; set; }
    public string LastName { get; set; }
    public string BusinessEmail { get; set; }
    public Veldabex.Core.Enums.Gender Gender { get; set; }
    public string Logon { get; set; }
  }
}

namespace Veldabex.Core.Enums
{
  public enum Gender { }

  public enum ItemType { eLearning, GDDerivedType, TestModule, ContextModule, ExpertGroup, CourseRequirement }

  public enum ProgressState { notStarted, notPassed, passed }

  public enum UserNotificationType { Status, Availability, YearStatusResetFirstAlert, YearStatusResetSecondAlert, YearStatusResetResetAlert, YearlyRecertificationItemExpired, YearlyRecertificationItemBegan }

  public enum StatusChangeReasons { None, Other, YearsEndReset, CalendarYearlyEnded }

  public enum CertificationType { Periodic = 1, CalendarYearly = 2 }

  [Flags]
  public enum ManagerReCertNotificationRecipient { DirectManager = 1, SecondLevelManager = 2 }
}
