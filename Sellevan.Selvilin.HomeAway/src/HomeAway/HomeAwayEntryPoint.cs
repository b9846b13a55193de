/*
 * Driver factory. For each creation request it loads the implementation resources, builds a
 * HomeAwayEntity from the arguments and resources, and returns it inside a dispatching device
 * controller together with its controller id and configuration controller.
 */
using Crestron.DeviceDrivers.EntityModel;
using Crestron.DeviceDrivers.SDK;
using Crestron.DeviceDrivers.SDK.EntityModel;

namespace Sellevan.Selvilin.HomeAway
{
    /// <summary>
    /// CRX entry point.
    /// </summary>
    public class HomeAwayEntryPoint : DriverAssemblyEntryPoint
    {
        public override DriverController CreateDriverControllerInstance(DriverControllerCreationArgs args)
        {
            var resources = DriverImplementationResources.FromCreationArgs(args, typeof(HomeAwayEntryPoint));
            var entity = new HomeAwayEntity(args, resources);
            return new DispatchingDeviceController(
                new ConfigurableDriverEntity(entity.ControllerId, entity, entity.ConfigurationController),
                args);
        }
    }
}
