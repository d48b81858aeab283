/*
 * Classifies RDM command classes and maps each request class to its reply class; IsRequest and
 * IsResponse cover only the GET and SET forms, while ToResponseClass also maps DISCOVERY.
 */
namespace RDM;

public static class CommandClassHelper
{
    public static bool IsRequest(RDMCommandClass c)
    {
        return c == RDMCommandClass.SET || c == RDMCommandClass.GET;
    }

    public static bool IsResponse(RDMCommandClass c)
    {
        return c == RDMCommandClass.SET_RESPONSE || c == RDMCommandClass.GET_RESPONSE;
    }

    public static RDMCommandClass ToResponseClass(RDMCommandClass c)
    {
        switch (c)
        {
            case RDMCommandClass.DISCOVERY:
                return RDMCommandClass.DISCOVERY_RESPONSE;
            case RDMCommandClass.GET:
                return RDMCommandClass.GET_RESPONSE;
            case RDMCommandClass.SET:
                return RDMCommandClass.SET_RESPONSE;
        }
        // Response classes and any other value have no mapping and throw.
        throw new Exception($"CommandClass {c} has no response class.");
    }
}
