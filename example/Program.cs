// The caller's part: connects to the server (or the stand-in in stubs/), subscribes to a topic,
// publishes two messages kept in a publish store until they come back, then asks for the
// topic's records with sow.
using System;
using System.Threading;
using AMPS.Client;

Uri uri = new Uri(args.Length > 0 ? args[0] : "tcp://127.0.0.1:9007/");
Transport transport = new TCPTransport(new JSONProtocol(), new URIProperties(uri));
CountdownEvent published = new CountdownEvent(2), records = new CountdownEvent(2);
transport.setMessageHandler(new ActionMessageHandler(m => {
	Console.WriteLine(m.getCommand() + " topic=" + m.getTopic() + " key=" + m._SowKey + " data=" + m.getData());
	(m.getCommand() == Message.Commands.SOW ? records : published).Signal();
}));
transport.connect(uri);

Message subscribe = transport.allocateMessage();
subscribe.setCommand(Message.Commands.Subscribe);
subscribe.setTopic("orders");
transport.send(subscribe);

MemoryPublishStore store = new MemoryPublishStore(8192);
Message first = transport.allocateMessage();
first.setCommand(Message.Commands.Publish);
first.setTopic("orders");
first.setData("{\"id\":1,\"item\":\"apples\"}");
store.store(first);
transport.send(first);

transport.setBatchSend(4096, 50);
Message second = transport.allocateMessage();
second.setCommand(Message.Commands.Publish);
second.setTopic("orders");
second.setData("{\"id\":2,\"item\":\"pears\"}");
ulong last = store.store(second);
transport.sendWithoutRetry(second, true);

if (!published.Wait(5000)) {
	Console.WriteLine("the published messages did not come back");
	return 1;
}
store.discardUpTo(last);
Console.WriteLine("unpersisted after discard: " + store.unpersistedCount());

Message sow = transport.allocateMessage();
sow.setCommand(Message.Commands.SOW);
sow.setTopic("orders");
transport.send(sow);
bool answered = records.Wait(5000);
transport.close();
Console.WriteLine(answered ? "done" : "the sow records did not come");
return answered ? 0 : 1;
