/*
 * Resolves a command descriptor by name when markup is loaded, from the repository registered with
 * the service locator. The name can be written as the extension's content or as its constructor
 * argument.
 */
using System;
using System.Windows.Markup;
using Connectivity.Common;
using Connectivity.Presentation;

namespace ConnectionExpert.Client.Presentation
{
   [MarkupExtensionReturnType(typeof(CommandDescriptor))]
   [ContentProperty("Name")]
   public sealed class CommandDescriptorsExtension : MarkupExtension
   {
      public CommandDescriptorsExtension()
      {
      }

      public CommandDescriptorsExtension(string name)
      {
         this.Name = name;
      }

      public override object ProvideValue(IServiceProvider serviceProvider)
      {
         var repository = ServiceLocator.Current.GetService<ICommandDescriptorRepository>();
         // Null is returned when no repository is registered or Name is empty, so the markup still
         // loads.
         if (repository != null && !string.IsNullOrEmpty(Name))
         {
            return repository.GetDescriptor(Name);
         }
         return null;
      }

      [ConstructorArgument("name")]
      public string Name { get; set; }
   }
}
