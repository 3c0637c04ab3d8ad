/*
 * Uses reflection to look for an instance method on the customization type, public or not, whose
 * name is Message, that returns void and carries PunRPC. It then reports which parameter list that
 * method takes.
 */
using System;
using System.Reflection;
using Photon.Pun;

namespace ScoutExpressions;

/// <summary>Immutable wire-compatibility decision for a selected host's idle selector.</summary>
internal static class IdleProtocol
{
    internal const string Message = "SetCharacterIdle_RPC";

    internal static IdleReceiver Detect(Type customization)
    {
        bool Matches(Type[] parameters)
        {
            MethodInfo method = customization.GetMethod(
                Message,
                BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic,
                null,
                parameters,
                null);
            return method != null && method.ReturnType == typeof(void) &&
                   method.IsDefined(typeof(PunRPC), inherit: false);
        }

        // The (int, PhotonMessageInfo) form is checked first, so a type that declares both forms
        // reports WithMessageInfo. A type with neither reports Unavailable.
        if (Matches(new[] { typeof(int), typeof(PhotonMessageInfo) }))
        {
            return IdleReceiver.WithMessageInfo;
        }

        return Matches(new[] { typeof(int) })
            ? IdleReceiver.Standard
            : IdleReceiver.Unavailable;
    }
}
