// Stand-in for SlimDX (DirectX wrapper): the namespaces SlimDX.Windows, DXGI, D3DCompiler, DirectInput, DirectSound, Multimedia that files name in usings.
namespace SlimDX.Windows
{
	/// <summary>Marks that the SlimDX window helpers are in use.</summary>
	static class NamespaceDoc { }
}

namespace SlimDX.DXGI
{
	static class NamespaceDoc { }
}

namespace SlimDX.D3DCompiler
{
	static class NamespaceDoc { }
}

namespace SlimDX.DirectInput
{
	static class NamespaceDoc { }
}

namespace SlimDX.DirectSound
{
	static class NamespaceDoc { }
}

namespace SlimDX.Multimedia
{
	static class NamespaceDoc { }
}
