/*
 * Registers a FirebaseApp singleton. It reuses the existing default app, or creates one from a
 * service-account JSON file in the application's base directory.
 */
using FirebaseAdmin;
using Google.Apis.Auth.OAuth2;
using Microsoft.Extensions.DependencyInjection;

namespace ALDENO.PushNotifications;

public static class FirebaseSdkServices
{
    public static IServiceCollection ConfigureFirebaseSdk(this IServiceCollection services)
    {
        // Reusing the app avoids a second FirebaseApp.Create for the default name, which Firebase
        // rejects.
        if (FirebaseApp.DefaultInstance != null)
        {
            services.AddSingleton(FirebaseApp.DefaultInstance);

            return services;
        }

        var fileName = AppDomain.CurrentDomain.BaseDirectory + "FIREBASE_PROJECT_ID-firebase-adminsdk-KEY_ID.json";

        var firebaseApp = FirebaseApp.Create(new AppOptions
        {
            Credential = GoogleCredential.FromFile(fileName)
        });

        services.AddSingleton(firebaseApp);

        return services;
    }
}
