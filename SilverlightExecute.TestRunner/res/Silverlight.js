// The helpers Default.html uses: find the plug-in element and report the plug-in's errors.
var Silverlight = {
	getPlugin: function (id) {
		return document.getElementById(id);
	},
	onError: function (sender, args) {
		throw new Error("Silverlight error " + args.ErrorCode + " (" + args.ErrorType + "): " + args.ErrorMessage);
	}
};
