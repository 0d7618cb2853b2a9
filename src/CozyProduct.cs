/*
 * Shared network-transport contract and the pet's animation mood states.
 */
namespace ZalveRia {
  internal interface CloudTransport { object Send(string route, string method, object body, string access); }
  internal enum Mood { Idle, Walk, Happy, Snack, Sleep, Drag, Wave }
}
