namespace DraviLin.Bridge.Services;

public sealed partial class LocalNodeHostService;
