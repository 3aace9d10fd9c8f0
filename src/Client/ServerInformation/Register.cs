/*
 * Body and reply of enrolment: the secret goes in, the key comes out.
 */
namespace Monitor.Client.ServerInformation;

public record RegisterRequest(string MachineName, string Secret);

public record RegisterResponse(int ServerId, string AgentKey);
