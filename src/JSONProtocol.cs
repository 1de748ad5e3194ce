using AMPS.Client;
using System.Text;

namespace AMPS.Client
{
/// <summary>
/// Protocol factory for JSON: allocates messages with UTF-8 encodings and a parser bound to this
/// protocol.
/// </summary>
public class JSONProtocol : Protocol
{
	/********************************************************************************/
	/**
	 * Construct a JSON protocol object */
	public JSONProtocol()
    {
	}

	/********************************************************************************/
	/**
	 * Construct a JSON protocol object */
	public JSONProtocol(Properties props)
	{
	}

	/********************************************************************************/
	/**
	 * Return a message instance of the correct type for this protocol */
	public Message allocateMessage()
	{
		// UTF-8 is used both for text fields and for the body.
		return new JSONMessage(System.Text.Encoding.UTF8, System.Text.Encoding.UTF8);
	}

	/********************************************************************************/
	/**
	 * Return a TCP framing handler for this message type */
	public ProtocolParser getMessageStream() {
		// Each call yields a new parser, each owning its own message instance.
		return new JSONProtocolParser(this);
	}
}
}
