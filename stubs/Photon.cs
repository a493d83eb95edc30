// Stand-in for Photon PUN and Photon Realtime (networking): one offline room on this machine.
using System.Collections.Generic;
using System.Reflection;
using ExitGames.Client.Photon;
using UnityEngine;

namespace ExitGames.Client.Photon
{
    public class Hashtable : Dictionary<object, object> { }
}

namespace Photon.Realtime
{
    public class Player
    {
        public Hashtable CustomProperties { get; } = new Hashtable();
        /// <summary>Merges the changes; a null value removes its key.</summary>
        public void SetCustomProperties(Hashtable propertiesToSet)
        {
            foreach (var pair in propertiesToSet)
                if (pair.Value == null) CustomProperties.Remove(pair.Key); else CustomProperties[pair.Key] = pair.Value;
        }
    }
}

namespace Photon.Pun
{
    public enum RpcTarget { All, Others, MasterClient }
    public static class PhotonNetwork
    {
        public static bool InRoom { get; set; }
        public static Realtime.Player LocalPlayer { get; set; }
    }
    public class PhotonView : MonoBehaviour
    {
        public Realtime.Player Owner { get; set; }
        public bool IsMine { get { return Owner == PhotonNetwork.LocalPlayer; } }
        /// <summary>In the offline room every target is here: calls the method on this object's behaviours.</summary>
        public void RPC(string methodName, RpcTarget target, params object[] parameters)
        {
            foreach (var behaviour in GetComponents<MonoBehaviour>())
                behaviour.GetType().GetMethod(methodName, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)?.Invoke(behaviour, parameters);
        }
    }
}
