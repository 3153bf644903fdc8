using Brimeto.AuthAPI;
using NORRALINUtils;
using System.Reflection;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;

namespace Brimeto.Ribbon.DynaOne
{
	[Transaction(TransactionMode.Manual)]
	[Regeneration(RegenerationOption.Manual)]
	public class Command : AbstractCommand<Model, MainWindow>
	{
		public override LeaseManager GetAppInfo()
		{
			// The third argument is an RSA public key in JSON Web Key form, passed inline as a
			// string literal, with the product identified by its key id.
			return UserStatus.Status.LeaseManagerFromAssembly("DynaOne", Assembly.GetExecutingAssembly(),
												"{\"e\":\"AQAB\",\"kid\":\"product_<PRODUCT_ID>\",\"kty\":\"RSA\",\"n\":\"<PUBLIC_KEY_MODULUS>\"}", true);
		}
	}
}

namespace Brimeto.Ribbon.DynaOne
{
	public class TestCloudCallback : DefaultOpenFromCloudCallback
	{
		public override OpenConflictResult OnOpenConflict(OpenConflictScenario scenario)
		{
			// Defers entirely to the default conflict handling; the override changes no behaviour.
			return base.OnOpenConflict(scenario);
		}
	}
}
