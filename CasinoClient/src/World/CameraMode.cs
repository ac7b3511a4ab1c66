/*
 * Two camera viewpoints: third-person and first-person.
 */
namespace Casino.Client.World
{
    public enum CameraMode
    {
        ThirdPerson,
        FirstPerson,
    }
}
